using System.Security.Cryptography;
using System.Text;

namespace MideTia.Updates;

/// <summary>
/// Detached release signatures over a manifest document.
/// The signed payload is the exact manifest file text as fetched, so there is no
/// fragile round-trip through re-serialization. A signature may verify against any
/// accepted public key, which lets a new key ship before it starts signing.
/// </summary>
public static class ReleaseSignature
{
    private static readonly HashAlgorithmName Hash = HashAlgorithmName.SHA256;

    /// <summary>
    /// True when documentText carries an ECDSA P-256 signature, base64 over the raw
    /// r||s value, that verifies against any of the base64 SPKI public keys.
    /// </summary>
    public static bool IsValid(string? documentText, string? signatureBase64,
        IEnumerable<string> publicKeys)
    {
        // A null key list is a caller error and throws, unlike a null document or signature, which
        // just fails verification.
        ArgumentNullException.ThrowIfNull(publicKeys);

        if (string.IsNullOrEmpty(documentText) || string.IsNullOrEmpty(signatureBase64))
        {
            return false;
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        // P-256 signatures in IEEE P1363 form are always exactly 64 bytes, r and s at 32 bytes
        // each, so any other length is rejected before any key is tried.
        if (signature.Length != 64)
        {
            return false;
        }

        // UTF-8 of the text as fetched must match the bytes that were signed; any change to
        // whitespace or line endings makes verification fail.
        byte[] payload = Encoding.UTF8.GetBytes(documentText);
        foreach (string key in publicKeys)
        {
            using ECDsa ecdsa = ECDsa.Create();
            try
            {
                // A key that is not valid base64 or not valid SPKI is skipped rather than failing
                // the whole check, so one bad entry cannot block the others.
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);

                // Only accept P-256 keys; keys on any other curve are skipped.
                ECParameters parameters = ecdsa.ExportParameters(false);
                if (parameters.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                {
                    continue;
                }
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                continue;
            }

            // The format flag must match the 64-byte r||s encoding; the default DER form would
            // reject these signatures.
            if (ecdsa.VerifyData(payload, signature, Hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return true;
            }
        }

        // An empty key list, or one where every key is skipped, yields false.
        return false;
    }
}
