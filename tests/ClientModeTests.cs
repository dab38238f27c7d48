using System.Diagnostics;
using System.Text.Json;
using MideTia.Updates;

namespace MideTia.Updates.Tests;

public class ClientModeTests
{
    [Fact]
    public async Task Install_without_a_channel_is_refused_before_anything_is_sent()
    {
        // The program itself, as the app starts it; with nothing listening, a request that went out would never end.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "MideTiaAtualizacoes.dll"), "--cliente", "instalar", "--instalador", typeof(ClientModeTests).Assembly.Location })
        {
            start.ArgumentList.Add(arg);
        }
        using var program = Process.Start(start)!;
        var signed = Releases.Signed(Releases.Entry());
        await program.StandardInput.WriteAsync(JsonSerializer.Serialize(signed, UpdatesJson.Default.SignedRelease));
        program.StandardInput.Close();

        await program.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);

        Assert.Equal(2, program.ExitCode);
        Assert.Equal("Pedido inválido.", (await program.StandardError.ReadToEndAsync()).Trim());
    }
}
