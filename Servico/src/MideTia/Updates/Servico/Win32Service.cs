/*
 * Asks the service control manager about a named service, with only connect and query-status
 * rights. IsCorrectServiceAt lets a client confirm that the process at the server end of a pipe is
 * the running service of that name, by comparing the pipe's server pid with the pid the manager
 * reports for the service. ServiceState reports whether the service is registered and whether it
 * is running. Both go through Query, which yields null on any failure to open or query.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MideTia.Updates.Servico;

/// <summary>What the service control manager says of a service.</summary>
internal static class Win32Service
{
    private const int Running = 4;

    /// <summary>True only when the server end of the pipe is the running service of that name.</summary>
    public static bool IsCorrectServiceAt(string serviceName, SafePipeHandle pipe)
        => GetNamedPipeServerProcessId(pipe, out var serverPid)
            && Query(serviceName) is { CurrentState: Running } status
            && status.ProcessId == serverPid;

    /// <summary>Null when no such service is registered; else whether it is installed and whether it is running.</summary>
    public static (bool Installed, bool Running)? ServiceState(string name)
        => Query(name) is { } status ? (true, status.CurrentState == Running) : null;

    /// <summary>
    /// Opens the manager, then the service, and closes the two handles in reverse order. A missing
    /// service, denied access or a failed query all give null, so callers cannot tell them apart.
    /// </summary>
    private static StatusProcess? Query(string name)
    {
        var manager = OpenSCManager(null, null, 0x1 /* SC_MANAGER_CONNECT */);
        if (manager == IntPtr.Zero) return null;
        try
        {
            var service = OpenService(manager, name, 0x4 /* SERVICE_QUERY_STATUS */);
            if (service == IntPtr.Zero) return null;
            try
            {
                // Info level 0 fills the process variant of the status, which carries the process
                // id that IsCorrectServiceAt compares with the pipe's server pid.
                return QueryServiceStatusEx(service, 0 /* SC_STATUS_PROCESS_INFO */, out var status, Marshal.SizeOf<StatusProcess>(), out _)
                    ? status : null;
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    /// <summary>
    /// The field order and sizes must match the native structure, since its marshalled size is
    /// passed as the buffer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StatusProcess
    {
        public int ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint;
        public uint ProcessId;
        public int ServiceFlags;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW")]
    private static extern IntPtr OpenSCManager(string? machine, string? database, int access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW")]
    private static extern IntPtr OpenService(IntPtr manager, string name, int access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(IntPtr service, int infoLevel, out StatusProcess status, int size, out int needed);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
