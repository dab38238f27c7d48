// Stand-in for the release publisher, not the real one: signs a release entry with the stand-in's
// key chave-de-assinatura.pem, whose public half is the library's TrustedKeys.json, and prints the
// SignedRelease JSON that `--cliente instalar` reads on stdin.
//   dotnet run --project stubs/Assinador -- entrada.json > assinada.json
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MideTia.Updates;

if (args.Length != 1)
{
    Console.Error.WriteLine("Uso: Assinador <entrada.json>");
    return 2;
}

// The entry is signed exactly as it stands in the file, the same text the service verifies.
var entry = File.ReadAllText(args[0]);
using var key = ECDsa.Create();
key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "chave-de-assinatura.pem")));
var signature = key.SignData(Encoding.UTF8.GetBytes(entry), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
Console.WriteLine(JsonSerializer.Serialize(new SignedRelease(entry, Convert.ToBase64String(signature)), UpdatesJson.Default.SignedRelease));
return 0;
