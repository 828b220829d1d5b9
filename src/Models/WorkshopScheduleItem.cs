/*
 * Holds one recurring maintenance schedule deserialized from JSON and turns its nullable interval
 * and due fields into German display text, a label and a hex colour. Label and colour depend only
 * on DueState, so an unrecognised code shows as on plan in green.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record WorkshopScheduleItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("assetId")] string AssetId,
    [property: JsonPropertyName("assetType")] string AssetType,
    [property: JsonPropertyName("assetLabel")] string AssetLabel,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("intervalKm")] decimal? IntervalKm,
    [property: JsonPropertyName("intervalMonths")] int? IntervalMonths,
    [property: JsonPropertyName("nextDueAt")] DateTimeOffset? NextDueAt,
    [property: JsonPropertyName("nextDueOdometerKm")] decimal? NextDueOdometerKm,
    [property: JsonPropertyName("currentOdometerKm")] decimal CurrentOdometerKm,
    [property: JsonPropertyName("distanceRemainingKm")] decimal? DistanceRemainingKm,
    [property: JsonPropertyName("lastCompletedAt")] DateTimeOffset? LastCompletedAt,
    [property: JsonPropertyName("isActive")] bool IsActive,
    [property: JsonPropertyName("notes")] string? Notes,
    [property: JsonPropertyName("dueState")] string DueState
)
{
    public string DueLabel => DueState switch
    {
        "OVERDUE" => "Überfällig",
        "DUE_SOON" => "Bald fällig",
        "INACTIVE" => "Pausiert",
        _ => "Im Plan"
    };

    public string DueColor => DueState switch
    {
        "OVERDUE" => "#EF3344",
        "DUE_SOON" => "#F3B83F",
        "INACTIVE" => "#7D8590",
        _ => "#42D77D"
    };

    public string IntervalText
    {
        get
        {
            var parts = new List<string>();
            // Both intervals may be set at once and are joined with a middle dot, e.g. 15000 km
            // and 12 months give alle 15.000 km · alle 12 Monate under a German culture, since N0
            // grouping follows the current culture.
            if (IntervalKm is { } km) parts.Add($"alle {km:N0} km");
            if (IntervalMonths is { } months) parts.Add($"alle {months} Monate");
            return parts.Count == 0 ? "Einmaliger Termin" : string.Join(" · ", parts);
        }
    }

    public string NextDueText
    {
        get
        {
            var parts = new List<string>();
            // The date is shifted to the machine's local time zone before the short date pattern
            // is applied, so the shown day can differ from the day in the stored offset.
            if (NextDueAt is { } date) parts.Add(date.LocalDateTime.ToString("d"));
            if (NextDueOdometerKm is { } km) parts.Add($"{km:N0} km");
            return parts.Count == 0 ? "Noch nicht terminiert" : string.Join(" · ", parts);
        }
    }
}
