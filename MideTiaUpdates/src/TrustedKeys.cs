using System.Text.Json;

namespace MideTia.Updates;

/// <summary>
/// The public keys baked into the app for update verification, read from the
/// TrustedKeys.json embedded resource. Keeping the list out of the code means a
/// new key can ship without a signing-path change.
/// </summary>
public static class TrustedKeys
{
    public static IReadOnlyList<string> All { get; } = Load();

    private static IReadOnlyList<string> Load()
    {
        // This runs once, on first access to All. A missing resource throws there, and every later
        // access fails too.
        using var stream = typeof(TrustedKeys).Assembly.GetManifestResourceStream("TrustedKeys.json")
            ?? throw new InvalidOperationException("TrustedKeys.json is not compiled in.");

        var list = JsonSerializer.Deserialize(stream, UpdatesJson.Default.TrustedKeyList);
        // A null Keys gives an empty list. Blank or whitespace entries are dropped.
        return [.. (list?.Keys ?? Array.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k))];
    }
}
