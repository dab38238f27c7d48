namespace MideTia.Updates;

/// <summary>Whether the updater service is installed on this machine, and reachable.</summary>
/// <param name="Exists">A service is registered under the updater service name.</param>
/// <param name="Running">It is running right now.</param>
public sealed record ServicePresence(bool Exists, bool Running);

/// <summary>The outcome of one install attempt, kept so a client can report it on next start.</summary>
/// <param name="Version">The version the install brought the machine to.</param>
/// <param name="Code">0 on success, otherwise the exit code of the step that stopped it.</param>
/// <param name="Installed">True when the new version replaced the old one.</param>
/// <param name="When">When the attempt finished.</param>
public sealed record InstallResult(
    string Version,
    int Code,
    bool Installed,
    DateTimeOffset When);
