/*
 * Runs the built program as a separate dotnet process in client mode and checks its exit code,
 * standard output and standard error. Neither test needs a running service: one request is refused
 * before any connection is tried, and the other finds no service and prints null.
 */
using System.Diagnostics;
using System.Text.Json;
using MideTia.Updates;

namespace MideTia.Updates.Tests;

public class ClientModeTests
{
    [Fact]
    public async Task Install_without_a_channel_is_refused_before_anything_is_sent()
    {
        // With nothing listening, a request that went out would never end.
        var signed = Releases.Signed(Releases.Entry());
        // Any existing file serves as the --instalador path here, because the missing channel
        // makes the request invalid before the file matters.
        var (code, output, error) = await RunAsync(JsonSerializer.Serialize(signed, UpdatesJson.Default.SignedRelease),
            "--cliente", "instalar", "--instalador", typeof(ClientModeTests).Assembly.Location);

        // Exit code 2, with nothing on standard output, is what a refused request gives.
        Assert.Equal(2, code);
        Assert.Equal("", output);
        Assert.Equal("Pedido inválido.", error);
    }

    [Fact]
    public async Task Estado_with_no_service_listening_prints_null()
    {
        var (code, output, _) = await RunAsync("", "--cliente", "estado");

        Assert.Equal((0, "null"), (code, output));
    }

    /// <summary>The program itself, as the app starts it.</summary>
    private static async Task<(int Code, string Output, string Error)> RunAsync(string input, params string[] args)
    {
        // All three streams are redirected so the test can feed standard input and capture both
        // outputs.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MideTiaAtualizacoes.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var program = Process.Start(start)!;
        await program.StandardInput.WriteAsync(input);
        // Closing standard input ends it, so a program that reads its input to the end can go on.
        program.StandardInput.Close();
        // Both outputs are read concurrently before the wait, so a full pipe buffer cannot stall
        // the child process.
        var output = program.StandardOutput.ReadToEndAsync();
        var error = program.StandardError.ReadToEndAsync();
        try
        {
            // After 30 seconds the wait throws, and the finally block kills the program so no
            // process outlives the test.
            await program.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
        }
        finally
        {
            if (!program.HasExited) program.Kill();
        }
        return (program.ExitCode, (await output).Trim(), (await error).Trim());
    }
}
