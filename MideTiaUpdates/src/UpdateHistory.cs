using System.Text.Json;

namespace MideTia.Updates;

/// <summary>One published release in a product's update history.</summary>
/// <param name="Version">The release version, eg "1.5.5".</param>
/// <param name="Published">When the release was published.</param>
/// <param name="Notes">Human-readable release notes, one line per entry.</param>
/// <param name="Mandatory">True when this release must be installed, skipping is not allowed.</param>
public sealed record HistoryRelease(
    string Version,
    DateTimeOffset Published,
    IReadOnlyList<string> Notes,
    bool Mandatory = false);

/// <summary>The release history of a product channel.</summary>
/// <param name="Product">The product id.</param>
/// <param name="Channel">The channel, eg "stable".</param>
/// <param name="Releases">All releases of the channel.</param>
public sealed record ReleaseHistoryDocument(
    string Product,
    string Channel,
    IReadOnlyList<HistoryRelease> Releases);
