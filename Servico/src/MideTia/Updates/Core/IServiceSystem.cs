namespace MideTia.Updates.Core;

/// <summary>What a process of the program is to the service.</summary>
internal enum ProcessKind
{
    /// <summary>The MideTia app.</summary>
    App,
    /// <summary>Another copy of this executable, talking to the service (--cliente).</summary>
    Client,
}

/// <summary>One running process of the program, and the session it runs in.</summary>
internal sealed record AppProcess(ProcessKind Kind, int Session);

/// <summary>What the service needs from the system to install: processes, sessions, versions and the clock.</summary>
internal interface IServiceSystem
{
    /// <summary>The platform of the releases this machine installs, as <see cref="Platforms"/> names it.</summary>
    string Platform { get; }

    DateTimeOffset Now { get; }

    /// <summary>Whether an administrator allowed this machine to take test releases.</summary>
    bool TestChannelAllowed();

    /// <summary>The app and the clients that are open, never the service's own process.</summary>
    IReadOnlyList<AppProcess> AppProcesses();

    /// <summary>The executable's version; null when it is missing or has none.</summary>
    Version? VersionOf(string path);

    /// <summary>Starts the installer as the service's account; returns its pid and start time.</summary>
    (int Pid, DateTime Started) StartInstaller(string path, IReadOnlyList<string> arguments);

    /// <summary>
    /// The exit code of the process that started at that time; null when it is gone, is another
    /// process, or does not end in time.
    /// </summary>
    Task<int?> ExitCodeAsync(int pid, DateTime started, TimeSpan timeout, CancellationToken cancellation);

    Task Delay(TimeSpan time, CancellationToken cancellation);

    /// <summary>Starts the executable as the user of that session; throws Win32Exception when it cannot.</summary>
    void StartInSession(int session, string executable, IReadOnlyList<string> arguments);
}
