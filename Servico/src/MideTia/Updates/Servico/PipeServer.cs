using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace MideTia.Updates.Servico;

/// <summary>Serves the service's named pipe: each connection is one request, handled on its own.</summary>
internal static class PipeServer
{
    /// <summary>Serves until <paramref name="stop"/>, then returns normally.</summary>
    public static async Task ServeAsync(ServiceInstallation installation, string pipeName, CancellationToken stop)
    {
        // Local users may talk to the service; only the service's own account may do more with the pipe.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));

        while (true)
        {
            var pipe = NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
            try
            {
                await pipe.WaitForConnectionAsync(stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                return;
            }
            // Not awaited, so the next client is served while this one is still talking.
            _ = ServeClientAsync(pipe, installation, stop);
        }
    }

    private static async Task ServeClientAsync(NamedPipeServerStream pipe, ServiceInstallation installation, CancellationToken stop)
    {
        await using (pipe.ConfigureAwait(false))
        {
            try
            {
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var clientPid)) throw new System.ComponentModel.Win32Exception();
                using var client = System.Diagnostics.Process.GetProcessById((int)clientPid);
                await ServiceRequestHandler.HandleAsync(pipe, client.Id, client.SessionId, installation, stop).ConfigureAwait(false);
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or ArgumentException)
            {
                UpdateLog.Write("serviço: cliente desconhecido — " + UpdateLog.Describe(e));
            }
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
}
