using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace MideTia.Updates;

/// <summary>
/// What the install is doing, appended to a file as it goes. Anything the user has
/// to see goes here rather than into the installer's tiny console window, which is
/// both gone by the time anyone looks at it and useless for a locked or offline
/// machine.
/// </summary>
public static class UpdateLog
{
    private static readonly Lock Gate = new();

    public static string? FilePath { get; set; }

    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Logging must not throw into the updater itself.")]
    public static void Write(string message)
    {
        var path = FilePath;
        // With no path set, logging is silently off.
        if (path is null) return;

        // Serialises the trim-then-append within this process so two writers never trim at once.
        using (Gate.EnterScope())
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

                // Kept small; older history is dropped rather than growing forever.
                var info = new FileInfo(path);
                // Over 512 KiB, only the later half of the text is kept. For example, a 600 KiB
                // file shrinks to roughly 300 KiB. The cut can fall mid-line.
                if (info.Exists && info.Length > 512 * 1024)
                {
                    var existing = File.ReadAllText(path);
                    File.WriteAllText(path, existing[(existing.Length / 2)..]);
                }

                var line = $"{DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} {message}\r\n";
                File.AppendAllText(path, line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    public static string Describe(Exception ex) => $"{ex.GetType().Name}: {ex.Message}";
}
