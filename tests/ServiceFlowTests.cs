/*
 * Drives ServiceRequestHandler over a fresh in-process named pipe for each conversation, against a
 * ServiceInstallation in a temporary folder backed by FakeSystem. Tests complete InstallerExit
 * themselves to choose when and how the installer ends. They then poll Installing until the slot
 * is free before checking the recorded result. A second ServiceInstallation built over the same
 * folder shows what was kept on disk. Each test instance gets its own folder and fake, and Dispose
 * deletes the folder.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using MideTia.Updates;
using MideTia.Updates.Core;
using MideTia.Updates.Servico;

namespace MideTia.Updates.Tests;

/// <summary>The service's requests through ServiceRequestHandler on a real pipe, as PipeServer hands it each client.</summary>
public sealed class ServiceFlowTests : IDisposable
{
    /// <summary>
    /// The session the handler is told the client runs in. The other-session and reopen checks
    /// compare against it.
    /// </summary>
    private const int Session = 1;
    /// <summary>
    /// An upper bound for every wait, so a hang fails the test instead of blocking the run.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);
    private readonly string _folder = Directory.CreateTempSubdirectory("midetia-servico-").FullName;
    private readonly FakeSystem _system = new();
    private readonly ServiceInstallation _installation;

    public ServiceFlowTests() => _installation = NewInstallation();

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The installed version is 1.0.0 and the tests' key is the only trusted key. The app's path is
    /// never created, because FakeSystem answers version queries itself.
    /// </summary>
    private ServiceInstallation NewInstallation()
        => new(_folder, Path.Combine(_folder, "MideTia.exe"), new Version(1, 0, 0), _system, Releases.Keys);

    [Fact]
    public async Task Install_runs_the_received_installer_records_the_result_and_reopens_the_app()
    {
        // The exit is set before the request, so the install finishes as soon as the service
        // awaits it.
        _system.InstallerExit.SetResult(0);

        var (request, transfer) = await InstallAsync(Releases.Signed(Releases.Entry()), Releases.Installer);

        Assert.True(request?.Ok);
        Assert.True(transfer?.Ok);
        // The app is reopened in the client's session once the installer has finished.
        Assert.Equal(Session, await _system.Reopened.Task.WaitAsync(Patience));
        Assert.Equal(Releases.Installer, _system.InstallerBytes);
        Assert.Contains("/VERYSILENT", _system.InstallerArguments);
        // The log path passed to the installer lies in the service's folder.
        Assert.Contains("/LOG=" + Path.Combine(_folder, "instalacao.log"), _system.InstallerArguments);
        // The replies may arrive before the result is recorded, so the test waits for the slot to
        // free first.
        await WaitUntilFreeAsync();
        // The result is kept on disk: a restarted service still knows it.
        var last = NewInstallation().Last;
        // Installed is true here, with FakeSystem's StartInstaller having moved AppVersion to
        // 1.1.0.
        Assert.Equal(("1.1.0", 0, true), (last?.Version, last?.Code, last?.Installed));
        // After the result is recorded, no pending request is left on disk.
        Assert.False(File.Exists(_installation.Pending));
    }

    [Fact]
    public async Task Estado_tells_the_version_being_installed_and_resultado_the_last_result()
    {
        // InstallerExit is still open, so the install stays in progress while estado is asked.
        await InstallAsync(Releases.Signed(Releases.Entry()), Releases.Installer);

        Assert.Equal("1.1.0", (await AskAsync("estado"))?.Installing);
        // The non-zero code 3 is recorded as given, while Installed is still expected to be true,
        // with the app already at 1.1.0.
        _system.InstallerExit.SetResult(3);
        await _system.Reopened.Task.WaitAsync(Patience);
        await WaitUntilFreeAsync();
        Assert.Null((await AskAsync("estado"))?.Installing);
        var last = (await AskAsync("resultado"))?.Last;
        Assert.Equal(("1.1.0", 3, true), (last?.Version, last?.Code, last?.Installed));
    }

    [Theory]
    [InlineData(10, true)]
    [InlineData(61, false)]
    public async Task A_pending_install_is_finished_on_start_unless_it_is_over_an_hour_old(int minutesAgo, bool finished)
    {
        // The pending request is dated minutesAgo before the fake clock. At 10 minutes it is
        // resumed; at 61 it is past the hour and dropped.
        var pending = new PendingRequest("1.1.0", Session, 4242, DateTime.Now, Path.Combine(_folder, "instalacao.log"), _system.Now.AddMinutes(-minutesAgo));
        File.WriteAllText(_installation.Pending, JsonSerializer.Serialize(pending, UpdatesJson.Default.PendingRequest));
        // The app already reports 1.1.0, as it would after a finished installer.
        _system.AppVersion = new Version(1, 1, 0);
        _system.InstallerExit.SetResult(0);

        await _installation.FinishPendingAsync(CancellationToken.None);

        Assert.False(File.Exists(_installation.Pending));
        // Past the hour nothing is reopened and Last stays null, but the pending file is removed
        // in both cases.
        Assert.Equal(finished, _system.Reopened.Task.IsCompleted);
        Assert.Equal(finished ? ("1.1.0", 0, true) : default((string?, int?, bool?)),
            (_installation.Last?.Version, _installation.Last?.Code, _installation.Last?.Installed));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task An_install_whose_pending_file_cannot_be_written_or_claimed_still_frees_the_slot(bool resumed)
    {
        // When resumed, the claim fails inside FinishPendingAsync; otherwise the write fails
        // during a fresh install. Either way the slot must end free, with no result and no reopen.
        if (resumed)
        {
            var pending = new PendingRequest("1.1.0", Session, 4242, DateTime.Now, Path.Combine(_folder, "instalacao.log"), _system.Now);
            File.WriteAllText(_installation.Pending, JsonSerializer.Serialize(pending, UpdatesJson.Default.PendingRequest));
            // Not awaited yet: it blocks on InstallerExit, which leaves time to delete the pending
            // file.
            var finishing = _installation.FinishPendingAsync(CancellationToken.None);
            // The pending file is gone by the time the installer ends, so the claim fails.
            File.Delete(_installation.Pending);
            _system.InstallerExit.SetResult(0);
            await finishing.WaitAsync(Patience);
        }
        else
        {
            // The pending request's temporary file can't be written, as on a full or failing disk.
            Directory.CreateDirectory(_installation.Pending + ".tmp");
            await InstallAsync(Releases.Signed(Releases.Entry()), Releases.Installer);
            await WaitUntilFreeAsync();
            // The installer never started, because its pending request could not be saved first.
            Assert.Null(_system.InstallerBytes);
        }

        Assert.Null(_installation.Installing);
        Assert.Null(_installation.Last);
        Assert.False(_system.Reopened.Task.IsCompleted);
    }

    [Theory]
    [InlineData("ocupado", "Já está uma atualização")]
    [InlineData("teste", "não está autorizado a receber versões de teste")]
    [InlineData("outra-sessao", "Há outra pessoa")]
    [InlineData("bytes", "O ficheiro recebido não corresponde")]
    public async Task Refuses_an_install_that_may_not_go_ahead(string fault, string reason)
    {
        // Only the teste case uses the test channel, which FakeSystem refuses unless TestAllowed
        // is set.
        var entry = Releases.Entry(channel: fault == "teste" ? "teste" : "estavel");
        var signed = Releases.Signed(entry);
        // For ocupado, a validation from session 2 takes the slot first, so this install finds it
        // busy and Installing keeps 1.1.0.
        if (fault == "ocupado") _installation.Validate(new ServiceRequest("instalar", signed.Entry, signed.Signature, "estavel"), 2, out _);
        // For outra-sessao, the app is open in session 2 while the client is in session 1.
        if (fault == "outra-sessao") _system.Processes.Add(new AppProcess(ProcessKind.App, 2));
        // For bytes, every byte is inverted, which keeps the length but breaks the hash.
        var bytes = fault == "bytes" ? Releases.Installer.Select(b => (byte)~b).ToArray() : Releases.Installer;

        var (request, transfer) = await InstallAsync(signed, bytes);

        // The reason comes from whichever reply refused: the transfer's if the request was
        // accepted, otherwise the request's.
        Assert.Contains(reason, (transfer ?? request)?.Reason);
        Assert.False((transfer ?? request)?.Ok);
        Assert.Null(_system.InstallerBytes);
        Assert.Equal(fault == "ocupado" ? "1.1.0" : null, _installation.Installing);
        // No installer file is left in the folder after a refusal.
        Assert.Empty(Directory.GetFiles(_folder, "*.exe"));
    }

    private async Task WaitUntilFreeAsync()
    {
        // Polls every 20 ms until Patience runs out. It returns either way and leaves the asserts
        // to fail if the slot is still taken.
        var until = DateTime.UtcNow + Patience;
        while (_installation.Installing is not null && DateTime.UtcNow < until) await Task.Delay(20);
    }

    /// <summary>A client's install: the request line, then the installer once it is accepted.</summary>
    private async Task<(ServiceResponse? Request, ServiceResponse? Transfer)> InstallAsync(SignedRelease signed, byte[] installer)
    {
        return await ConnectAsync(async client =>
        {
            await SendAsync(client, new ServiceRequest("instalar", signed.Entry, signed.Signature, ChannelOf(signed)));
            var request = await ReceiveAsync(client);
            // The installer is sent only after an accepted request; a refusal ends the
            // conversation with no second reply.
            if (request?.Ok != true) return (request, (ServiceResponse?)null);
            await client.WriteAsync(installer);
            return (request, await ReceiveAsync(client));
        });
    }

    private Task<ServiceResponse?> AskAsync(string question)
        => ConnectAsync(async client =>
        {
            await SendAsync(client, new ServiceRequest(question));
            return await ReceiveAsync(client);
        });

    /// <summary>
    /// The request names the channel the entry itself carries, so the teste case reaches the
    /// service's test-channel check.
    /// </summary>
    private static string ChannelOf(SignedRelease signed) => ReleaseEntry.FromJson(signed.Entry)!.Channel;

    private async Task<T> ConnectAsync<T>(Func<Stream, Task<T>> talk)
    {
        // A unique name for each conversation means no two conversations share a pipe.
        var name = "midetia-teste-" + Guid.NewGuid().ToString("N");
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
        // The handler gets a fixed client pid of 99 and Session, the values PipeServer would take
        // from the connected process.
        var handler = ServiceRequestHandler.HandleAsync(server, 99, Session, _installation, CancellationToken.None);
        var answer = await talk(client).WaitAsync(Patience);
        // Closing the client ends the handler's reads, so the handler can finish before the answer
        // is returned.
        client.Close();
        await handler.WaitAsync(Patience);
        return answer;
    }

    /// <summary>
    /// Each request is one JSON line ended by a newline.
    /// </summary>
    private static Task SendAsync(Stream client, ServiceRequest request)
        => client.WriteAsync(Encoding.UTF8.GetBytes(ServiceProtocol.Line(request, UpdatesJson.Default.ServiceRequest) + "\n")).AsTask();

    /// <summary>
    /// Replies are read with the handler's own line reader, so both ends split lines the same way.
    /// </summary>
    private static async Task<ServiceResponse?> ReceiveAsync(Stream client)
        => ServiceProtocol.Read((await ServiceRequestHandler.ReadLineAsync(client, CancellationToken.None))!, UpdatesJson.Default.ServiceResponse);
}
