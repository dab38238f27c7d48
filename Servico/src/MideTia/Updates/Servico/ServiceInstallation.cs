using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using MideTia.Updates.Core;

namespace MideTia.Updates.Servico;

/// <summary>
/// Instala atualizações com a conta de serviço. Valida o pedido vindo de uma sessão
/// contra a versão assinada e recebe o instalador para a pasta do serviço. Guarda no
/// disco o resultado da última instalação e retoma um pedido que tenha ficado pendente.
/// </summary>
internal sealed class ServiceInstallation
{
    /// <summary>Quanto o serviço espera que o programa feche na sessão de quem pediu a atualização.</summary>
    public static readonly TimeSpan WaitForApp = TimeSpan.FromSeconds(30);

    /// <summary>O tempo que um pedido pendente pode estar à espera até ser descartado.</summary>
    public static readonly TimeSpan PendingLifetime = TimeSpan.FromHours(1);

    /// <summary>Quanto o serviço espera por um instalador já em execução, lançado antes de o pedido pendente ser retomado.</summary>
    public static readonly TimeSpan WaitForInstaller = TimeSpan.FromMinutes(15);

    /// <summary>Quanto o serviço espera que a cópia antiga do programa se feche depois da instalação, antes de decidir se volta a abri-lo.</summary>
    public static readonly TimeSpan WaitForLeavingCopy = TimeSpan.FromSeconds(5);

    private readonly string _folder;
    private readonly string _appExecutable;
    private readonly Version? _installed;
    private readonly IReadOnlyList<string> _keys;
    private readonly IServiceSystem _system;
    private readonly Lock _gate = new();
    private bool _busy;
    private string? _installing;

    public ServiceInstallation(string folder, string appExecutable, Version? installed, IServiceSystem system, IReadOnlyList<string>? keys = null)
    {
        _folder = folder;
        _appExecutable = appExecutable;
        // The installed version is normalised here so it compares equal to versions parsed from
        // release entries.
        _installed = ReleaseCheck.Normalise(installed);
        _system = system;
        _keys = keys ?? TrustedKeys.All;
        // The last result is loaded from disk, so it survives service restarts. It is null if the
        // file is missing or corrupt.
        Last = ReadJson(LastFile, UpdatesJson.Default.InstallResult);
    }

    public string Pending => Path.Combine(_folder, "pedido-pendente.json");
    private string InProgress => Path.Combine(_folder, "pedido-em-curso.json");
    private string LastFile => Path.Combine(_folder, "ultimo-resultado.json");
    private string Log => Path.Combine(_folder, "instalacao.log");

    /// <summary>O último resultado; null se ainda não houve instalação por serviço.</summary>
    public InstallResult? Last { get; private set; }

    /// <summary>A versão a instalar agora; null se não houver nenhuma em curso.</summary>
    public string? Installing
    {
        get { lock (_gate) return _installing; }
    }

    /// <summary>
    /// Confirma o pedido antes de o pacote ser recebido: se não há outra instalação em curso,
    /// o canal, a assinatura e a versão, e se não há a aplicação aberta noutra sessão.
    /// Se aceitar, fica marcado como ocupado com a versão pedida até <see cref="Release"/>
    /// ou até a instalação terminar.
    /// </summary>
    public ServiceResponse Validate(ServiceRequest request, int session, out ReleaseEntry? entry)
    {
        entry = null;
        lock (_gate)
        {
            if (_busy) return Refuse("Já está uma atualização a ser instalada neste computador.");
            if (!Channels.IsValid(request.Channel)) return Refuse("Pedido inválido.");
            if (request.Channel == "teste" && !_system.TestChannelAllowed()) return Refuse("Este computador não está autorizado a receber versões de teste.");

            var validation = ReleaseCheck.Validate(request.Entry, request.Signature, request.Channel, _system.Platform, _installed, _keys);
            if (validation.Status == ReleaseStatus.UpToDate) return Refuse("Esta versão não é mais recente do que a instalada.");
            if (validation.Status != ReleaseStatus.Newer || validation.Entry is null)
            {
                UpdateLog.Write("serviço: pedido recusado (" + validation.Reason + ")");
                return Refuse("A atualização não passou na verificação do serviço.");
            }
            // Processes in session 0 and client processes are ignored, so only an app window open
            // in another user's session blocks the install. A request from a session whose own app
            // is open is still accepted.
            if (_system.AppProcesses().Any(p => p.Kind != ProcessKind.Client && p.Session != session && p.Session != 0)) return Refuse("Há outra pessoa com o MyCloud Drive aberto neste computador. A atualização instala-se quando só houver uma sessão com a aplicação aberta.");

            _busy = true;
            _installing = validation.Entry.Version;
            entry = validation.Entry;
            return new ServiceResponse(true, null);
        }
    }

    /// <summary>
    /// Lê o pacote do cliente para a pasta do serviço enquanto recalcula o SHA-256 e o tamanho,
    /// e confirma depois o ficheiro contra a versão assinada. Se alguma verificação falhar, o
    /// ficheiro é apagado e o pedido é recusado.
    /// </summary>
    public async Task<(ServiceResponse, PreparedInstallation?)> ReceiveAsync(ReleaseEntry entry, Stream bytes, int session, int clientPid, CancellationToken cancellation)
    {
        var path = Path.Combine(_folder, entry.File);
        // Installers left over from earlier attempts are removed first, so the folder holds only
        // the file being received.
        DeleteInstallers();
        if (!await ReceiveToAsync(bytes, path, entry, cancellation).ConfigureAwait(false))
        {
            Delete(path);
            UpdateLog.Write("serviço: o ficheiro recebido não corresponde à " + entry.Version);
            return (Refuse("O ficheiro recebido não corresponde à versão assinada."), null);
        }
        // After the streamed hash passes, the file as written to disk is checked once more against
        // the signed entry before it is accepted.
        if (!await FileCheck.MatchesAsync(path, entry, cancellation).ConfigureAwait(false))
        {
            Delete(path);
            UpdateLog.Write("serviço: o ficheiro recebido não corresponde à " + entry.Version);
            return (Refuse("O ficheiro recebido não corresponde à versão assinada."), null);
        }
        UpdateLog.Write("serviço: a " + entry.Version + " foi aceite (sessão " + session.ToString(CultureInfo.InvariantCulture) + ")");
        return (new ServiceResponse(true), new PreparedInstallation(entry, path, session, clientPid));
    }

    /// <summary>
    /// Runs an accepted installer: writes the pending request first, so that a restarted service can
    /// finish it, waits a while for the app to close in the asking session, runs the installer
    /// silently and records the result through <see cref="FinishAsync"/>.
    /// </summary>
    public async Task RunAsync(PreparedInstallation prepared, CancellationToken cancellation)
    {
        var pending = new PendingRequest(prepared.Entry.Version, prepared.Session, 0, default, Log, _system.Now);
        int? code = null;
        try
        {
            WriteJson(Pending, pending, UpdatesJson.Default.PendingRequest);

            var appUntil = _system.Now + WaitForApp;
            while (FilesInUseIn(prepared.Session) && _system.Now < appUntil) await _system.Delay(TimeSpan.FromMilliseconds(500), cancellation).ConfigureAwait(false);

            // Inno Setup's switches: no windows, no prompts, no restart, and the log CodeFromLog reads.
            var (pid, started) = _system.StartInstaller(prepared.Installer, ["/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/LOG=" + Log]);
            UpdateLog.Write("serviço: o instalador da " + pending.Version + " arrancou (processo " + pid.ToString(CultureInfo.InvariantCulture) + ")");
            pending = pending with { InstallerPid = pid, InstallerStarted = started };
            WriteJson(Pending, pending, UpdatesJson.Default.PendingRequest);
            code = await _system.ExitCodeAsync(pid, started, WaitForInstaller, cancellation).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            UpdateLog.Write("serviço: o instalador não arrancou — " + UpdateLog.Describe(exception));
        }
        await FinishAsync(pending, code).ConfigureAwait(false);
    }

    /// <summary>Solta o lock de <see cref="Validate"/> quando o cliente desiste a meio da transferência.</summary>
    public void Release()
    {
        DeleteInstallers();
        // Clearing both fields under the lock lets Validate accept a new request right away.
        lock (_gate) { _busy = false; _installing = null; }
    }

    /// <summary>
    /// Retoma um pedido que ficou pendente: descarta-o se for antigo de mais; senão espera
    /// pelo instalador que estava a correr e regista o resultado.
    /// </summary>
    public async Task FinishPendingAsync(CancellationToken cancellation)
    {
        var pending = ReadJson(Pending, UpdatesJson.Default.PendingRequest);
        if (pending is null) return;
        // A request older than PendingLifetime is dropped without recording a result. For example,
        // one written 61 minutes ago is discarded.
        if (_system.Now - pending.When > PendingLifetime)
        {
            UpdateLog.Write("serviço: pedido pendente da " + pending.Version + " antigo de mais; descartado");
            Delete(Pending);
            return;
        }
        // The flag is set before waiting on the old installer, so Validate refuses new requests
        // for up to WaitForInstaller while the resumed install finishes.
        lock (_gate) { _busy = true; _installing = pending.Version; }
        // With no installer PID recorded, code stays null and FinishAsync works it out without
        // waiting.
        var code = pending.InstallerPid != 0
            ? await _system.ExitCodeAsync(pending.InstallerPid, pending.InstallerStarted, WaitForInstaller, cancellation).ConfigureAwait(false)
            : null;
        await FinishAsync(pending, code).ConfigureAwait(false);
    }

    internal async Task FinishAsync(PendingRequest pending, int? code)
    {
        try
        {
            // Renaming the pending file claims the request, so it cannot be finished twice. If the
            // rename fails, no result is recorded and the app is not reopened, but the slot is freed.
            try { File.Move(Pending, InProgress, overwrite: true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return; }
            try
            {
                var shown = _system.VersionOf(_appExecutable);
                // Success is judged by the version actually on the executable, not by the
                // installer's exit code. A missing or unparsable version counts as not installed.
                var confirmed = shown is not null && ReleaseCheck.ParseVersion(pending.Version) is { } expected && ReleaseCheck.Normalise(shown) == expected;
                // This line resolves the exit code in order. A code from the running installer
                // wins. Without one, a recorded installer PID falls back to the log, where a
                // success line gives 0 and anything else gives -1. No PID gives -1 directly.
                var exit = code ?? (pending.InstallerPid != 0 ? CodeFromLog(pending.Log) : -1) ?? -1;
                Last = new InstallResult(pending.Version, exit, confirmed, _system.Now);
                UpdateLog.Write("serviço: a " + pending.Version + (confirmed ? " ficou instalada" : " não ficou instalada") + " (instalador " + exit.ToString(CultureInfo.InvariantCulture) + ")");
                WriteJson(LastFile, Last, UpdatesJson.Default.InstallResult);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                UpdateLog.Write("serviço: o resultado não foi guardado — " + UpdateLog.Describe(exception));
            }

            // Dá algum tempo à cópia antiga do programa para se fechar antes de decidir se é preciso voltar a abri-lo.
            var leavingUntil = _system.Now + WaitForLeavingCopy;
            while (AppOpenIn(pending.Session) && _system.Now < leavingUntil) await _system.Delay(TimeSpan.FromMilliseconds(500), CancellationToken.None).ConfigureAwait(false);

            // The app is reopened only in the requesting session, and only if no app process is
            // still running there, so the user never ends up with two copies.
            if (!AppOpenIn(pending.Session))
            {
                try { _system.StartInSession(pending.Session, _appExecutable, ["--aberta-pelo-servico"]); UpdateLog.Write("serviço: a aplicação volta a abrir (sessão " + pending.Session.ToString(CultureInfo.InvariantCulture) + ")"); }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException) { UpdateLog.Write("serviço: não foi possível voltar a abrir a aplicação — " + UpdateLog.Describe(exception)); }
            }
            else
            {
                UpdateLog.Write("serviço: a aplicação já está aberta na sessão " + pending.Session.ToString(CultureInfo.InvariantCulture) + "; não se abre outra");
            }
        }
        finally
        {
            // These clean-up steps always run, even if recording the result or reopening the app
            // fails. That is the only place that clears the busy flag on this path.
            Delete(InProgress);
            DeleteInstallers();
            lock (_gate) { _busy = false; _installing = null; }
        }
    }

    /// <summary>Apaga os instaladores (*.exe) que tenham ficado na pasta do serviço.</summary>
    private void DeleteInstallers()
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(_folder, "*.exe")) Delete(file);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static ServiceResponse Refuse(string reason) => new(false, reason);

    private bool AppOpenIn(int session) => _system.AppProcesses().Any(process => process.Kind == ProcessKind.App && process.Session == session);
    private bool FilesInUseIn(int session) => _system.AppProcesses().Any(process => process.Session == session);

    private static async Task<bool> ReceiveToAsync(Stream source, string target, ReleaseEntry entry, CancellationToken cancellation)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 81_920, FileOptions.Asynchronous);
        await using (output.ConfigureAwait(false))
        {
            var buffer = new byte[81_920];
            long received = 0;
            while (received < entry.Size)
            {
                // Reads are capped so no more than entry.Size bytes are taken from the stream. For
                // example, a size of 200,000 gives reads of 81,920, 81,920 and 36,160.
                var desired = (int)Math.Min(buffer.Length, entry.Size - received);
                var read = await source.ReadAsync(buffer.AsMemory(0, desired), cancellation).ConfigureAwait(false);
                // A stream that ends before entry.Size bytes have arrived counts as a failed
                // transfer, and the caller deletes the partial file.
                if (read == 0) return false;
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
                received += read;
            }
        }
        // The digest is compared as lowercase hex with ordinal string equality, so entry.Sha256
        // must be lowercase to ever match.
        return Convert.ToHexStringLower(hash.GetHashAndReset()) == entry.Sha256;
    }

    /// <summary>
    /// 0 se o log do instalador disser que a instalação terminou com sucesso; null se o log
    /// não existir, não o disser ou não puder ser lido.
    /// </summary>
    internal static int? CodeFromLog(string path)
    {
        // The log counts as success only if it contains this exact phrase, compared ordinally and
        // case-sensitively.
        try { return File.Exists(path) && File.ReadAllText(path).Contains("Installation process succeeded.", StringComparison.Ordinal) ? 0 : null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    private static T? ReadJson<T>(string path, JsonTypeInfo<T> typeInfo) where T : class
    {
        try
        {
            // A missing, unreadable or malformed file is treated as absent and returns null, never
            // an exception.
            return File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllText(path), typeInfo) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static void WriteJson<T>(string path, T value, JsonTypeInfo<T> typeInfo)
    {
        // The file is written to a temporary path and then moved into place, so a reader never
        // sees a half-written result.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, typeInfo));
        File.Move(temporary, path, true);
    }

    private static void Delete(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
