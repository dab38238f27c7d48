/*
 * Builds release entries and signatures the way the publisher does, with a P-256 key created fresh
 * for each test run. Keys holds the key's public half as base64 SubjectPublicKeyInfo, the form the
 * code under test is given. Signed signs exactly the serialized text it returns, so each pair
 * verifies.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MideTia.Updates;

namespace MideTia.Updates.Tests;

/// <summary>Release entries signed with a key the tests make, as the publisher signs them.</summary>
internal static class Releases
{
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public static readonly string[] Keys = [Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo())];

    public static readonly byte[] Installer = Encoding.UTF8.GetBytes("instalador de teste");

    /// <summary>
    /// Size and hash are taken from Installer, so those bytes match the entry. The hash is
    /// lowercase hex SHA-256.
    /// </summary>
    public static ReleaseEntry Entry(string version = "1.1.0", string channel = "estavel") => new(
        "MideTia", channel, "windows-x64", version, "MideTia-" + version + ".exe", Installer.Length,
        Convert.ToHexStringLower(SHA256.HashData(Installer)), ["notas"], DateTimeOffset.UnixEpoch);

    public static string Text(ReleaseEntry entry) => JsonSerializer.Serialize(entry, UpdatesJson.Default.ReleaseEntry);

    /// <summary>
    /// The fixed-field r||s format, the same one the Assinador signing tool produces.
    /// </summary>
    public static string Sign(string text)
        => Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    public static SignedRelease Signed(ReleaseEntry entry) => new(Text(entry), Sign(Text(entry)));
}
