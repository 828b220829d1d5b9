/*
 * Defines the JSON shapes of a job's telemetry summary and its review entries, with each property
 * bound to a camelCase JSON name. Computed properties on both records turn raw counts, seconds and
 * status codes into display text.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// The seven leading values are always present; the later metrics and scores are nullable with null
/// defaults, so a payload without them still deserializes and a null marks the value as absent
/// rather than zero.
/// </summary>
public sealed record JobDetailSummary(
    [property: JsonPropertyName("sampleCount")] int SampleCount,
    [property: JsonPropertyName("pauseCount")] int PauseCount,
    [property: JsonPropertyName("speedingSeconds")] int SpeedingSeconds,
    [property: JsonPropertyName("positionJumpCount")] int PositionJumpCount,
    [property: JsonPropertyName("missingIntervalCount")] int MissingIntervalCount,
    [property: JsonPropertyName("anomalySignals")] IReadOnlyList<string> AnomalySignals,
    [property: JsonPropertyName("computedAt")] DateTimeOffset ComputedAt,
    [property: JsonPropertyName("harshBrakeCount")] int? HarshBrakeCount = null,
    [property: JsonPropertyName("harshAccelerationCount")] int? HarshAccelerationCount = null,
    [property: JsonPropertyName("harshSteeringCount")] int? HarshSteeringCount = null,
    [property: JsonPropertyName("idleSeconds")] int? IdleSeconds = null,
    [property: JsonPropertyName("engineOverRevSeconds")] int? EngineOverRevSeconds = null,
    [property: JsonPropertyName("cruiseControlSeconds")] int? CruiseControlSeconds = null,
    [property: JsonPropertyName("refuelCount")] int? RefuelCount = null,
    [property: JsonPropertyName("vehicleWarningCount")] int? VehicleWarningCount = null,
    [property: JsonPropertyName("maximumEngineRpm")] decimal? MaximumEngineRpm = null,
    [property: JsonPropertyName("maximumBrakeTemperature")] decimal? MaximumBrakeTemperature = null,
    [property: JsonPropertyName("safetyScore")] int? SafetyScore = null,
    [property: JsonPropertyName("ecoScore")] int? EcoScore = null,
    [property: JsonPropertyName("comfortScore")] int? ComfortScore = null,
    [property: JsonPropertyName("efficiencyScore")] int? EfficiencyScore = null,
    [property: JsonPropertyName("overallScore")] int? OverallScore = null)
{
    // AnomalySignals can arrive as null from JSON, so a null list counts as 0 anomalies.
    public int AnomalyCount => AnomalySignals?.Count ?? 0;
    // From 60 seconds up, the value shows as whole minutes with N0 rounding, for example 100 s
    // gives 1.67 min and so "2 min"; below that it shows raw seconds, for example "45 s".
    public string SpeedingText =>
        TimeSpan.FromSeconds(SpeedingSeconds).TotalMinutes >= 1
            ? $"{TimeSpan.FromSeconds(SpeedingSeconds).TotalMinutes:N0} min"
            : $"{SpeedingSeconds} s";

    // Uses the same rule as SpeedingText, with a null IdleSeconds treated as 0 and shown as "0 s".
    public string IdleText =>
        TimeSpan.FromSeconds(IdleSeconds ?? 0).TotalMinutes >= 1
            ? $"{TimeSpan.FromSeconds(IdleSeconds ?? 0).TotalMinutes:N0} min"
            : $"{IdleSeconds ?? 0} s";
}

public sealed record JobReviewItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("note")] string Note,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("reviewerName")] string ReviewerName)
{
    /// <summary>
    /// Known status codes map to German labels by exact, case-sensitive match; any other code is
    /// shown unchanged.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "APPROVED" => "Freigegeben",
        "REJECTED" => "Abgelehnt",
        "NEEDS_CHANGES" => "Klärung erforderlich",
        _ => Status
    };
}
