/*
 * Holds one workshop deadline deserialized from JSON, with each field bound to a camelCase name,
 * and derives German display text and a hex colour from its string codes. The computed properties
 * read only Type, DueState and Status, so an unknown code falls through to a default label or
 * colour rather than failing.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record WorkshopDeadlineItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("assetId")] string AssetId,
    [property: JsonPropertyName("assetType")] string AssetType,
    [property: JsonPropertyName("assetLabel")] string AssetLabel,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("dueAt")] DateTimeOffset DueAt,
    [property: JsonPropertyName("reminderDays")] int ReminderDays,
    [property: JsonPropertyName("completedAt")] DateTimeOffset? CompletedAt,
    [property: JsonPropertyName("notes")] string? Notes,
    [property: JsonPropertyName("dueState")] string DueState
)
{
    public string TypeLabel => Type switch
    {
        "INSPECTION" => "TÜV / Prüfung",
        "INSURANCE" => "Versicherung",
        "LEASING" => "Leasing",
        _ => "Sonstiges"
    };

    /// <summary>
    /// An INACTIVE deadline is told apart by Status: only the exact code COMPLETED reads as
    /// Erledigt, and any other status reads as Storniert.
    /// </summary>
    public string DueLabel => DueState switch
    {
        "OVERDUE" => "Überfällig",
        "DUE_SOON" => "Bald fällig",
        "INACTIVE" => Status == "COMPLETED" ? "Erledigt" : "Storniert",
        _ => "Im Plan"
    };

    public string DueColor => DueState switch
    {
        "OVERDUE" => "#EF3344",
        "DUE_SOON" => "#F3B83F",
        "INACTIVE" => "#7D8590",
        _ => "#42D77D"
    };
}
