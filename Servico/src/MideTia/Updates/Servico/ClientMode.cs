/*
 * Runs one client request per process: it reads the request name from the first argument, passes
 * the request to ServiceClient and prints the reply on stdout as one protocol line, or "null" when
 * there is no reply. It returns 0 once something is printed, and 2 after writing an error to
 * stderr.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace MideTia.Updates.Servico;

// Modo cliente (--cliente): é como a app fala com o serviço.
//
// As respostas saem nas linhas JSON do contrato (ServiceProtocol).
internal static class ClientMode
{
    public static async Task<int> RunAsync(string[] args)
    {
        // Empty args become "", which falls through to the default case and returns 2.
        switch (args.FirstOrDefault() ?? "")
        {
            case "instalar":
            {
                var canal = Option(args, "--canal");
                var instalador = Option(args, "--instalador");

                SignedRelease? pedido;
                try
                {
                    using var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
                    // Malformed JSON and the JSON literal null both leave pedido null, so they
                    // fail like a missing option.
                    pedido = JsonSerializer.Deserialize(await stdin.ReadToEndAsync().ConfigureAwait(false), UpdatesJson.Default.SignedRelease);
                }
                catch (JsonException) { pedido = null; }

                // The installer path is checked locally before the service is contacted.
                if (canal is null || instalador is null || pedido is null || !File.Exists(instalador))
                {
                    Console.Error.WriteLine("Pedido inválido.");
                    return 2;
                }

                Print(await ServiceClient.InstallAsync(pedido, canal, instalador).ConfigureAwait(false));
                return 0;
            }
            case "resultado":
            case "estado":
                // args[0] is passed on unchanged as the request name.
                Print(await ServiceClient.AskAsync(args[0]).ConfigureAwait(false));
                return 0;
            case "servico":
            {
                var presenca = ServiceClient.ServiceState();
                Console.WriteLine(presenca is { } p
                    ? JsonSerializer.Serialize(new ServicePresence(p.Installed, p.Running), UpdatesJson.Default.ServicePresence)
                    : "null");
                return 0;
            }
            default:
                Console.Error.WriteLine("Pedido desconhecido.");
                return 2;
        }
    }

    private static void Print(ServiceResponse? resposta)
        => Console.WriteLine(resposta is null ? "null" : ServiceProtocol.Line(resposta, UpdatesJson.Default.ServiceResponse));

    private static string? Option(string[] args, string nome)
    {
        var i = Array.IndexOf(args, nome);
        // Uses the first match only: ["--canal","beta"] gives "beta", while a trailing "--canal"
        // or an empty next argument gives null.
        return i >= 0 && i + 1 < args.Length && args[i + 1].Length > 0 ? args[i + 1] : null;
    }
}
