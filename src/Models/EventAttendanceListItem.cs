/*
 * Holds one participant row of an event's attendance list, bound to camelCase JSON keys, and turns
 * the raw status code into a German display label.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record EventAttendanceListItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("distanceKm")] decimal DistanceKm,
    [property: JsonPropertyName("completedJobs")] int CompletedJobs,
    [property: JsonPropertyName("maximumDamagePercent")] decimal? MaximumDamagePercent,
    [property: JsonPropertyName("evaluatedAt")] DateTimeOffset? EvaluatedAt)
{
    /// <summary>
    /// Unknown or new status codes fall through unchanged, so the list shows the raw code instead
    /// of failing.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "CONFIRMED" => "Zugesagt",
        "UNSURE" => "Unsicher",
        "DECLINED" => "Abgesagt",
        "ATTENDED" => "Gewertet",
        "ABSENT" => "Abwesend",
        _ => Status
    };
}
