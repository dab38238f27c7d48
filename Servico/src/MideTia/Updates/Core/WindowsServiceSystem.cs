/*
 * Implements the service's view of Windows: the registry flag for the test channel, lookup of
 * processes by executable name, file versions, and starting and watching processes. The installer
 * is started under the service's own account and is identified afterwards by its pid together with
 * its start time, so ExitCodeAsync can tell it apart from a later process that reuses the pid.
 * StartInSession uses the WTS and userenv calls to launch an executable on the desktop of the user
 * logged on to a session. It releases each native handle in reverse order of acquisition.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using MideTia.Updates.Servico;

namespace MideTia.Updates.Core;

/// <summary>The service's system on Windows, as the service's own account sees it.</summary>
internal sealed class WindowsServiceSystem : IServiceSystem
{
    /// <summary>Only an administrator can write under HKLM, so only one can allow the test channel.</summary>
    private const string SettingsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\MideTia\Atualizacoes";

    public string Platform => "windows-x64";

    public DateTimeOffset Now => DateTimeOffset.Now;

    /// <summary>
    /// Registry.GetValue returns the default 0 when the value is missing and null when the key is
    /// missing. Only a boxed int equal to 1 matches, so a string "1" or the number 2 leaves the
    /// channel off.
    /// </summary>
    public bool TestChannelAllowed() => Registry.GetValue(SettingsKey, "CanalTeste", 0) is 1;

    public IReadOnlyList<AppProcess> AppProcesses()
    {
        var found = new List<AppProcess>();
        // Two names are searched: the app's executable without its extension, and the client
        // executable's name. Each match is tagged with the kind of the name it was found under.
        foreach (var (name, kind) in new[] { (Path.GetFileNameWithoutExtension(UpdateService.AppExecutable), ProcessKind.App), ("MideTiaAtualizacoes", ProcessKind.Client) })
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                // Each Process object holds a handle, so it is disposed whether or not it is kept.
                // The record copies SessionId out first.
                using (process)
                {
                    // Skipping Environment.ProcessId keeps the calling process out of the list, as
                    // the interface requires.
                    if (process.Id != Environment.ProcessId) found.Add(new AppProcess(kind, process.SessionId));
                }
            }
        }
        return found;
    }

    public Version? VersionOf(string path)
    {
        if (!File.Exists(path)) return null;
        var info = FileVersionInfo.GetVersionInfo(path);
        return info.FileVersion is null ? null : new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
    }

    public (int Pid, DateTime Started) StartInstaller(string path, IReadOnlyList<string> arguments)
    {
        // UseShellExecute must be false for ArgumentList to be used. Each argument is quoted on
        // its own, so a path containing spaces stays one argument.
        var info = new ProcessStartInfo(path) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        // Process.Start returns null when no new process was started, and the path becomes the
        // exception's message. The Process object is disposed here, so the caller keeps only the
        // pid and the start time.
        using var process = Process.Start(info) ?? throw new InvalidOperationException(path);
        // StartTime is read while the handle is still open. ExitCodeAsync later compares it to
        // reject a reused pid.
        return (process.Id, process.StartTime);
    }

    public async Task<int?> ExitCodeAsync(int pid, DateTime started, TimeSpan timeout, CancellationToken cancellation)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that pid, and the outer
            // catch turns that into null.
            using var process = Process.GetProcessById(pid);
            // A pid that was reused by another process is not the installer.
            if (process.StartTime != started) return null;
            // The linked source ends the wait either on the caller's cancellation or once the
            // timeout has passed. Only the timeout case returns null; a cancellation by the caller
            // propagates as OperationCanceledException.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            wait.CancelAfter(timeout);
            try { await process.WaitForExitAsync(wait.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return null; }
            return process.ExitCode;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // Failures to find the process or to read its start time or exit code all count as the
            // installer being unknown.
            return null;
        }
    }

    public Task Delay(TimeSpan time, CancellationToken cancellation) => Task.Delay(time, cancellation);

    public void StartInSession(int session, string executable, IReadOnlyList<string> arguments)
    {
        // This gets the token of the user logged on to the session and fails when it cannot, for
        // example when no one is logged on there. Win32Exception picks up the last error.
        if (!WTSQueryUserToken(session, out var token)) throw new Win32Exception();
        try
        {
            // Passing false builds the block from the user's own variables, without merging in the
            // service's environment.
            if (!CreateEnvironmentBlock(out var environment, token, false)) throw new Win32Exception();
            try
            {
                // The interactive window station and default desktop, so the program appears on
                // the user's screen.
                var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
                // Only the executable is quoted, so a path with spaces stays one token. The
                // arguments are joined as they are, separated by single spaces.
                var commandLine = "\"" + executable + "\" " + string.Join(' ', arguments);
                // The process runs with the user's token and environment, and the executable's
                // folder as its working directory. The Unicode flag matches the block
                // CreateEnvironmentBlock builds.
                if (!CreateProcessAsUser(token, executable, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                        CreateUnicodeEnvironment, environment, Path.GetDirectoryName(executable), ref startup, out var started))
                {
                    throw new Win32Exception();
                }
                // Nothing waits on the new process, so both of its handles are closed at once.
                CloseHandle(started.Process);
                CloseHandle(started.Thread);
            }
            finally { DestroyEnvironmentBlock(environment); }
        }
        finally { CloseHandle(token); }
    }

    private const int CreateUnicodeEnvironment = 0x400;

    /// <summary>
    /// Field order must match the native startup structure exactly, and Size must hold the
    /// marshalled size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved;
        public string? Desktop;
        public string? Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved3, StdInput, StdOutput, StdError;
    }

    /// <summary>
    /// Receives the handles and ids of the created process. The caller owns both handles.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string application, string commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, int creationFlags,
        IntPtr environment, string? currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
