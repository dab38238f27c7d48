/*
 * Describes a signed release entry in an update feed and decides whether it applies to the
 * installed app. Validate checks the signature over the raw entry text before parsing the JSON. It
 * then rejects on a channel, platform, installer file name, version or minimum-version mismatch,
 * returning a Rejected result with a reason. Versions are cut to three parts before any
 * comparison, so "1.2" and "1.2.0" compare equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MideTia.Updates;

public sealed partial record ReleaseEntry(
    string Product, string Channel, string Platform, string Version, string File,
    long Size, string Sha256, IReadOnlyList<string> Notes, DateTimeOffset Published,
    string? MinimumVersion = null);

public sealed record SignedRelease(string Entry, string Signature);

public sealed record ReleaseValidation(ReleaseStatus Status, ReleaseEntry? Entry = null, string? Reason = null);

public static class ReleaseCheck
{
    public static Version Normalise(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
    public static string Text(Version v) => Normalise(v).ToString(3);

    public static Version? ParseVersion(string? text)
        => Version.TryParse(text, out var v) ? Normalise(v) : null;

    // The entry is trusted only once its signature verifies over the exact text received.
    public static ReleaseValidation Validate(string? entryText, string? signature, string? channel, string platform,
        Version? installed, IEnumerable<string> keys)
    {
        if (!ReleaseSignature.IsValid(entryText, signature, keys)) return Rejected("assinatura inválida");
        var entry = ReleaseEntry.FromJson(entryText);
        if (entry is null) return Rejected("entrada ilegível");
        if (entry.Channel != channel) return Rejected("canal " + entry.Channel);
        if (entry.Platform != platform) return Rejected("plataforma " + entry.Platform);
        if (!ReleaseEntry.IsSafeFileName(entry.File, entry.Platform)) return Rejected("ficheiro " + entry.File);
        if (ParseVersion(entry.Version) is not { } version) return Rejected("versão " + entry.Version);
        // With no installed version the baseline is 0.0.0, so any valid release counts as Newer
        // and any minimum above 0.0.0 is rejected.
        var current = installed is null ? new Version(0, 0, 0) : Normalise(installed);
        // An unparsable minimum rejects the entry rather than being ignored.
        if (entry.MinimumVersion is not null && (ParseVersion(entry.MinimumVersion) is not { } minimum || current < minimum))
            return Rejected("versão mínima " + entry.MinimumVersion);
        // Equal or older versions give UpToDate, not Rejected.
        return new(version > current ? ReleaseStatus.Newer : ReleaseStatus.UpToDate, entry);
    }

    private static ReleaseValidation Rejected(string reason) => new(ReleaseStatus.Rejected, null, reason);
}

public static class Channels
{
    public static readonly IReadOnlyList<string> All = ["estavel", "teste"];
    public static bool IsValid(string? c) => c is not null && All.Contains(c);
}

public static class Platforms
{
    // Windows usa instalador .exe; macOS, pacote .pkg.
    public static string? InstallerExtension(string platform) => platform switch
    {
        "windows-x64" => ".exe",
        "macos-arm64" or "macos-x64" => ".pkg",
        _ => null
    };
}

public sealed partial record ReleaseEntry
{
    // O ficheiro publicado é .exe/.pkg.
    public static bool IsSafeFileName(string? file, string? platform = null)
    {
        // The regex allows dots, so a name like "a..exe" would match it without this check.
        if (file is null || file.Contains("..", StringComparison.Ordinal)) return false;
        if (!FileNamePattern().IsMatch(file)) return false;
        // An unknown platform gives the "\0" suffix, which no matching name ends with, so the
        // check fails.
        return platform is null || file.EndsWith(Platforms.InstallerExtension(platform) ?? "\0", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The name starts with a letter or digit, is at most 155 characters, and ends in a lowercase
    /// .exe or .pkg.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9 ._-]{0,150}\.(exe|pkg)$")]
    private static partial Regex FileNamePattern();

    public static ReleaseEntry? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Malformed JSON gives null, as empty input does, which Validate reports as unreadable.
        try { return JsonSerializer.Deserialize(json, UpdatesJson.Default.ReleaseEntry); }
        catch (JsonException) { return null; }
    }
}
