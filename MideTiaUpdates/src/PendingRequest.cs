namespace MideTia.Updates;

/// <summary>
/// A written install request.
/// </summary>
public sealed record PendingRequest(
    string Version,
    int Session,
    int InstallerPid,
    DateTime InstallerStarted,
    string Log,
    DateTimeOffset When
);
