using System;
using System.Linq;
using System.Threading.Tasks;
using MideTia.Updates.Servico;

// Ponto de entrada do executável do serviço.
//
//   --servico                 : corre como serviço do Windows (controlado pelo SCM).
//   --garantir-servico        : garante o serviço instalado, a correr, com ACL fechada.
//   --remover-servico         : pára e remove o serviço.
//   --cliente <pedido>        : fala com o serviço instalado e imprime a resposta.
//
// Os argumentos de pedido no cliente:
//   instalar --canal <nome> --instalador <caminho> < <pedido assinado em JSON>
//   resultado
//   estado
//   servico
static class Program
{
    static Task<int> Main(string[] args)
    {
        // UTF-8 without a byte-order mark, so the first JSON line the app reads does not begin
        // with a BOM.
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);

        // With no arguments the empty string falls through to usage. After --cliente, args[1..]
        // may be empty, and ClientMode then reports an unknown request.
        return (args.FirstOrDefault() ?? "") switch
        {
            "--servico"            => Task.FromResult(UpdateService.RunService()),
            "--garantir-servico"   => Task.FromResult(UpdateService.Ensure()),
            "--remover-servico"    => Task.FromResult(UpdateService.Remove()),
            "--cliente"            => ClientMode.RunAsync(args[1..]),
            _                      => Task.FromResult(Usage()),
        };
    }

    internal static int Usage()
    {
        Console.Error.WriteLine("MideTiaAtualizacoes: serviço de atualizações do MyCloud Drive. Não é para abrir à mão.");
        return 2;
    }
}
