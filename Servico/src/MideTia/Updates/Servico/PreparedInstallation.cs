namespace MideTia.Updates.Servico;

/// <summary>
/// An installer ready to be run for a client in a given session.
/// </summary>
internal sealed record PreparedInstallation(
    ReleaseEntry Entry,
    string Installer,
    int Session,
    int ClientPid);
