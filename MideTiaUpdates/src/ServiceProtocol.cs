using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Text.Encodings.Web;

namespace MideTia.Updates;

/// <summary>
/// One request from a UI client to the updater service, and the service's
/// single response to it. Each message travels as one JSON document per line.
/// </summary>
/// <param name="Request">The kind of request.</param>
/// <param name="Entry">The update manifest entry to install, only for an install.</param>
/// <param name="Signature">The detached manifest signature over the raw manifest text, only for an install.</param>
/// <param name="Channel">The manifest channel.</param>
public sealed record ServiceRequest(
    string Request,
    string? Entry = null,
    string? Signature = null,
    string? Channel = null);

/// <param name="Ok">The service accepted the request.</param>
/// <param name="Reason">Why it was refused, when Ok is false.</param>
/// <param name="Last">The most recent install result, when there is one.</param>
/// <param name="Installing">The version an install is in progress for, when there is one.</param>
public sealed record ServiceResponse(
    bool Ok,
    string? Reason = null,
    InstallResult? Last = null,
    string? Installing = null);

/// <summary>The line protocol for the updater service.</summary>
public static class ServiceProtocol
{
    /// <summary>The single JSON line a message travels as.</summary>
    public static string Line<T>(T message, JsonTypeInfo<T> info)
        => JsonSerializer.Serialize(message, info);

    /// <summary>The message a line carries, or null when the line is not one of them.</summary>
    public static T? Read<T>(string line, JsonTypeInfo<T> info) where T : class
    {
        // Blank lines, such as a trailing newline between messages, read as no message instead of
        // throwing.
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        // Malformed JSON returns null, so the caller treats a bad line like any other unrecognised
        // one; "null" itself also deserializes to null.
        try
        {
            return JsonSerializer.Deserialize(line, info);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
