/*
 * Test double for IServiceSystem whose state the tests set and read directly. StartInstaller
 * records the installer's bytes and arguments and switches AppVersion to InstalledVersion, so a
 * later VersionOf sees the upgrade. ExitCodeAsync waits on InstallerExit, which the test completes
 * to decide when the installer ends and with what code. StartInSession completes Reopened with the
 * session it was given.
 */
using MideTia.Updates.Core;

namespace MideTia.Updates.Tests;

/// <summary>The system the service runs on, as a test sets it up; the clock moves only on Delay.</summary>
internal sealed class FakeSystem : IServiceSystem
{
    public string Platform => "windows-x64";
    public DateTimeOffset Now { get; set; } = DateTimeOffset.Now;
    public bool TestAllowed { get; set; }
    public List<AppProcess> Processes { get; } = [];
    public Version? AppVersion { get; set; } = new(1, 0, 0);
    /// <summary>The app's version once the installer has run.</summary>
    public Version? InstalledVersion { get; set; } = new(1, 1, 0);
    /// <summary>
    /// Continuations run asynchronously, so the service's code after the awaited exit code does not
    /// run inside the test's own SetResult call.
    /// </summary>
    public TaskCompletionSource<int?> InstallerExit { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public byte[]? InstallerBytes { get; private set; }
    public IReadOnlyList<string> InstallerArguments { get; private set; } = [];
    public TaskCompletionSource<int> Reopened { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool TestChannelAllowed() => TestAllowed;
    public IReadOnlyList<AppProcess> AppProcesses() => Processes;
    public Version? VersionOf(string path) => AppVersion;

    public (int Pid, DateTime Started) StartInstaller(string path, IReadOnlyList<string> arguments)
    {
        // The file is read at call time, so tests see exactly what was on disk when the installer
        // would have started.
        InstallerBytes = File.ReadAllBytes(path);
        InstallerArguments = arguments;
        AppVersion = InstalledVersion;
        // The pid is fixed, and ExitCodeAsync ignores both the pid and the start time.
        return (4242, DateTime.Now);
    }

    public Task<int?> ExitCodeAsync(int pid, DateTime started, TimeSpan timeout, CancellationToken cancellation)
        => InstallerExit.Task.WaitAsync(cancellation);

    public Task Delay(TimeSpan time, CancellationToken cancellation)
    {
        // Delay returns at once and only moves Now forward, so the service's waits cost no real
        // time.
        Now += time;
        return Task.CompletedTask;
    }

    /// <summary>
    /// TrySetResult keeps the first session if the app is reopened more than once.
    /// </summary>
    public void StartInSession(int session, string executable, IReadOnlyList<string> arguments) => Reopened.TrySetResult(session);
}
