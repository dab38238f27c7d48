using System.ServiceProcess;

using MideTia.Updates.Core;

namespace MideTia.Updates.Servico;

/// <summary>
/// Serviço do Windows que recebe pelo canal as actualizacoes do MyCloud Drive e as instala.
/// </summary>
internal sealed class UpdateService : ServiceBase
{
    private CancellationTokenSource? _stop;
    private Task? _work;

    public UpdateService()
    {
        ServiceName = Constants.ServiceName;
        CanStop = true;
    }

    public static string Folder => Path.Combine(AppContext.BaseDirectory, "servico");

    public static string AppExecutable => Path.Combine(AppContext.BaseDirectory, "MideTia.exe");

    public static int RunService()
    {
        Run(new UpdateService());
        return 0;
    }

    /// <summary>Registers the service when it is missing, closes its ACL and starts it: 0 when it runs.</summary>
    public static int Ensure()
    {
        if (Win32Service.ServiceState(Constants.ServiceName) is null)
        {
            RunTool(ServiceTool, "create", Constants.ServiceName, "binPath=", "\"" + Environment.ProcessPath + "\" --servico", "start=", "auto");
        }
        // SYSTEM and administrators keep full control; users may query the service and start it,
        // but not change, stop or delete it.
        RunTool(ServiceTool, "sdset", Constants.ServiceName,
            "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPLORC;;;AU)");
        if (Win32Service.ServiceState(Constants.ServiceName) is not (_, true)) RunTool(ServiceTool, "start", Constants.ServiceName);
        return WaitForState(state => state is (_, true)) ? 0 : 1;
    }

    /// <summary>Stops and deletes the service: 0 when it is gone.</summary>
    public static int Remove()
    {
        RunTool(ServiceTool, "stop", Constants.ServiceName);
        RunTool(ServiceTool, "delete", Constants.ServiceName);
        return WaitForState(state => state is null) ? 0 : 1;
    }

    private static string ServiceTool => Path.Combine(Environment.SystemDirectory, "sc.exe");

    // sc returns once the manager has taken the order, before the service has started or stopped.
    private static bool WaitForState(Func<(bool Installed, bool Running)?, bool> reached)
    {
        for (var attempt = 0; attempt < 30; attempt++)
        {
            if (reached(Win32Service.ServiceState(Constants.ServiceName))) return true;
            Thread.Sleep(1000);
        }
        return false;
    }

    protected override void OnStart(string[] args)
    {
        // The token is copied before Task.Run so the worker never reads the field after OnStop has
        // run.
        _stop = new CancellationTokenSource();
        var stop = _stop.Token;
        _work = Task.Run(() => WorkAsync(stop), stop);
    }

    protected override void OnStop()
    {
        _stop?.Cancel();
        // Waits at most 10 seconds for the worker to finish after cancellation; if it is not done
        // by then, the stop continues without it.
        try { _work?.Wait(TimeSpan.FromSeconds(10)); }
        catch (AggregateException) { }
    }

    private static async Task WorkAsync(CancellationToken stop)
    {
        try
        {
            // The folder is prepared before the log path is pointed into it, so the log has
            // somewhere to write.
            ProtectedFolder.Prepare(Folder);
            UpdateLog.FilePath = Path.Combine(Folder, "servico.log");

            ProtectedFolder.LockAppFolder(AppContext.BaseDirectory);

            var system = new WindowsServiceSystem();
            // Falls back to this assembly's version, then to 0.0.0, when the app executable's
            // version cannot be read.
            var version = system.VersionOf(AppExecutable) ?? typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);
            UpdateLog.Write("serviço: a correr; MyCloud Drive instalado na " + ReleaseCheck.Text(version));

            var installation = new ServiceInstallation(Folder, AppExecutable, version, system);

            // Uma instalacao que ficou pendente e terminada aqui; arranca-se ja, sem atrasar
            // o canal.
            var pending = installation.FinishPendingAsync(stop);

            // Returns only when stop is cancelled; the pending install keeps running alongside it.
            await PipeServer.ServeAsync(installation, Constants.PipeName, stop).ConfigureAwait(false);

            // O canal so acaba quando o serviço esta a desligar; espera-se ainda pela
            // instalacao pendente.
            await pending.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // Regista o motivo e termina com erro.
            UpdateLog.Write("serviço: parou com um erro — " + UpdateLog.Describe(e));
            // Exits with a non-zero code so the service control manager sees the failure instead
            // of a service that stays running with no work loop.
            Environment.Exit(1);
        }
    }

    private static void RunTool(string path, params string[] args)
    {
        var info = new System.Diagnostics.ProcessStartInfo(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = System.Diagnostics.Process.Start(info);
        process?.WaitForExit(30_000);
    }
}
