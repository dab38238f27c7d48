/*
 * Holds the shape that TrustedKeys reads from the embedded TrustedKeys.json resource.
 */
namespace MideTia.Updates;

/// <summary>
/// TrustedKeys.Load reads null Keys as an empty list and skips blank entries.
/// </summary>
public sealed record TrustedKeyList(string? Comment, IReadOnlyList<string>? Keys);
