using System.Globalization;
using System.Text.Json.Nodes;

namespace DeskPet.Shell;

/// This machine's activation of a key, as the server last confirmed it.
public sealed class LicenseRecord
{
    public required string key { get; init; }
    /// The server's id for this machine's activation; validation and deactivation name it.
    public required string activationID { get; init; }
    /// The machine name the activation was labelled with.
    public required string instanceName { get; init; }
    public DateTimeOffset validatedAt { get; set; }
    /// Only demo keys carry an expiry; a bought key runs for good.
    public DateTimeOffset? expiresAt { get; set; }

    public bool isDemo => expiresAt != null;
    public bool isExpired(DateTimeOffset now) => expiresAt <= now;
    /// Enough of the key to tell it apart, not enough to reuse it from a screenshot.
    public string maskedKey => "••••" + (key.Length > 4 ? key[^4..] : "");

    public string toJSON() => new JsonObject
    {
        ["key"] = key,
        ["activation_id"] = activationID,
        ["instance_name"] = instanceName,
        ["validated_at"] = validatedAt.ToString("O"),
        ["expires_at"] = expiresAt?.ToString("O"),
    }.ToJsonString();

    public static LicenseRecord? fromJSON(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o
                || text(o["key"]) is not { Length: > 0 } key
                || text(o["activation_id"]) is not { Length: > 0 } id
                || date(o["validated_at"]) is not { } at) return null;
            return new() { key = key, activationID = id, instanceName = text(o["instance_name"]) ?? "", validatedAt = at, expiresAt = date(o["expires_at"]) };
        }
        // Malformed text, duplicate names and the like all mean there is no usable record.
        catch (Exception) { return null; }
    }

    internal static string? text(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// Reads the ISO 8601 times that both this record and Polar's answers use.
    internal static DateTimeOffset? date(JsonNode? n) =>
        DateTimeOffset.TryParse(text(n), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;
}
