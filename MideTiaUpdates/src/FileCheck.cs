using System.Security.Cryptography;

namespace MideTia.Updates;

/// <summary>
/// Checks a file on disk against a release entry. Cheap checks first (size) so a
/// wrong file is rejected before any hashing is done.
/// </summary>
public static class FileCheck
{
    public static async Task<bool> MatchesAsync(string path, ReleaseEntry entry, CancellationToken cancellationToken = default)
    {
        try
        {
            var info = new FileInfo(path);
            // Size is compared first so a file of the wrong length is rejected without reading it.
            // A missing file also returns false.
            if (!info.Exists || info.Length != entry.Size) return false;

            // FileShare.Read lets other readers open the file while it is hashed.
            await using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous);
            var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            // The hash is formatted as lowercase hex and compared ordinally, so entry.Sha256 must
            // be lowercase hex to ever match.
            return Convert.ToHexStringLower(hash) == entry.Sha256;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
