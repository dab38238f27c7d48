using System.Text;
using System.Text.Json;

namespace MideTia.Updates.Servico;

/// <summary>
/// Le um pedido do canal e responde. Se o pedido de instalacao for aceite, recebe a
/// actualizacao e arranca a instalacao em segundo plano.
/// </summary>
internal static class ServiceRequestHandler
{
    /// <summary>
    /// Only reading the request line counts against this limit; the linked source is extended later
    /// for the package transfer.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    // Depois de aceite o pedido, a recepcao da actualizacao tem um limite folgado, mas um
    // cliente que nunca termine nao pode prender o serviço indefinidamente.
    private static readonly TimeSpan BytesTimeout = TimeSpan.FromMinutes(3);

    public static async Task HandleAsync(Stream connection, int clientPid, int session, ServiceInstallation installation, CancellationToken stop)
    {
        // These two flags drive the finally block: a reservation taken by Validate is released
        // unless a background install has taken ownership of it.
        var validated = false;
        var adopted = false;
        try
        {
            // Linked to the service stop token, so either a service shutdown or the timeout
            // cancels the read.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
            deadline.CancelAfter(RequestTimeout);

            // A null line means end of stream or an overlong line; request is then null and
            // answered as invalid.
            var request = ServiceProtocol.Read<ServiceRequest>(await ReadLineAsync(connection, deadline.Token).ConfigureAwait(false),
                UpdatesJson.Default.ServiceRequest);
            if (request?.Request == "resultado")
            {
                // Sem efeitos: so devolve o resultado da ultima instalacao.
                await WriteAsync(connection,
                    new ServiceResponse(true, null, installation.Last, null), stop).ConfigureAwait(false);
                return;
            }
            if (request?.Request == "estado")
            {
                // Sem efeitos: so diz que instalacao este serviço esta a fazer.
                await WriteAsync(connection,
                    new ServiceResponse(true, null, null, installation.Installing), stop).ConfigureAwait(false);
                return;
            }
            if (request?.Request != "instalar")
            {
                await WriteAsync(connection,
                    new ServiceResponse(false, "Pedido inválido.", null, null), stop).ConfigureAwait(false);
                return;
            }

            // Validate may reserve the installation slot. validated is set before the reply is
            // written so that a failed write still releases it.
            var response = installation.Validate(request, session, out var entry);
            validated = response.Ok;
            await WriteAsync(connection, response, stop).ConfigureAwait(false);
            if (!response.Ok) return;

            // A partir daqui o prazo passa a ser o da recepcao do ficheiro.
            deadline.CancelAfter(BytesTimeout);
            // The entry is non-null here because Validate succeeded. A null prepared means the
            // transfer or its checks failed, and reply explains why.
            var (reply, prepared) = await installation.ReceiveAsync(entry!, connection, session, clientPid, deadline.Token).ConfigureAwait(false);
            await WriteAsync(connection, reply, stop).ConfigureAwait(false);

            if (prepared != null)
            {
                // Arranca em segundo plano: nao atrasa a resposta e continua depois de
                // cair a ligacao. Ninguem espera pelo resultado.
                adopted = true;
                _ = Task.Run(() => installation.RunAsync(prepared, stop));
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // O cliente foi-se embora ou o tempo esgotou-se: registar basta.
            UpdateLog.Write("serviço: ligação interrompida — " + UpdateLog.Describe(e));
        }
        finally
        {
            // Um pedido aceite cuja instalacao nao chegou a arrancar liberta a reserva.
            if (validated && !adopted) installation.Release();
        }
    }

    /// <summary>
    /// Reads one byte at a time so that nothing past the newline is consumed; the package bytes
    /// that follow stay on the stream.
    /// </summary>
    internal static async Task<string?> ReadLineAsync(Stream connection, CancellationToken ct)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        // Caps a request line at 65536 bytes; a longer line returns null rather than growing
        // without bound.
        while (bytes.Count < 64 * 1024)
        {
            if (await connection.ReadAsync(one, ct).ConfigureAwait(false) == 0) return null;
            if (one[0] == '\n') return Encoding.UTF8.GetString(bytes.ToArray());
            bytes.Add(one[0]);
        }
        return null;
    }

    internal static async Task WriteAsync(Stream connection, ServiceResponse response, CancellationToken ct)
    {
        // One JSON response per line, ending in a newline, matching what ReadLineAsync expects on
        // the other side.
        var data = Encoding.UTF8.GetBytes(ServiceProtocol.Line(response, UpdatesJson.Default.ServiceResponse) + "\n");
        await connection.WriteAsync(data, ct).ConfigureAwait(false);
        await connection.FlushAsync(ct).ConfigureAwait(false);
    }
}
