/*
 * Immutable records that System.Text.Json maps to and from camelCase JSON through the
 * JsonPropertyName on each positional parameter. They cover vehicle limit status, ranking lists,
 * challenge standings, per-category transport rankings, job detail with route points and timeline
 * events, and live map positions. The types nest into object graphs rather than being used alone.
 * For example, a limit status wraps a limits record plus two optional timestamped samples, and a
 * job detail response bundles job data with its route points and events.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// Mass and RpmMax are non-nullable, so a missing value deserializes as zero. The nullable counts
/// and cruise-control bounds can tell "not reported" (null) apart from a real zero, and their null
/// defaults let C# callers leave them out.
/// </summary>
public sealed record VehicleLimitsDto(
    [property: JsonPropertyName("mass")] long Mass,
    [property: JsonPropertyName("rpmMax")] double RpmMax,
    [property: JsonPropertyName("gears")] int? Gears = null,
    [property: JsonPropertyName("reverseGears")] int? ReverseGears = null,
    [property: JsonPropertyName("retarderStepCount")] int? RetarderStepCount = null,
    [property: JsonPropertyName("cruiseControlSpeedMinKph")] double? CruiseControlSpeedMinKph = null,
    [property: JsonPropertyName("cruiseControlSpeedMaxKph")] double? CruiseControlSpeedMaxKph = null);

/// <summary>
/// Ties one limits snapshot to the moment it was recorded and to an optional brand and model.
/// </summary>
public sealed record VehicleLimitsSampleDto(
    [property: JsonPropertyName("recordedAt")] DateTimeOffset RecordedAt,
    [property: JsonPropertyName("brand")] string? Brand,
    [property: JsonPropertyName("model")] string? Model,
    [property: JsonPropertyName("limits")] VehicleLimitsDto Limits);

/// <summary>
/// Limits is the set carried for the driver. Observed and Initial are optional samples that
/// serialize as JSON null when absent, so consumers must handle either being missing.
/// </summary>
public sealed record VehicleLimitStatusDto(
    [property: JsonPropertyName("driverId")] string DriverId,
    [property: JsonPropertyName("driverDisplay")] string DriverDisplay,
    [property: JsonPropertyName("limits")] VehicleLimitsDto Limits,
    [property: JsonPropertyName("brand")] string? Brand,
    [property: JsonPropertyName("model")] string? Model,
    [property: JsonPropertyName("allowedSource")] string? AllowedSource,
    [property: JsonPropertyName("observed")] VehicleLimitsSampleDto? Observed,
    [property: JsonPropertyName("initial")] VehicleLimitsSampleDto? Initial);

/// <summary>
/// Entries is required, while Top3 defaults to null and is simply left unset by callers that don't
/// supply it.
/// </summary>
public sealed record RankingList(
    [property: JsonPropertyName("period")] string Period,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("since")] DateTimeOffset Since,
    [property: JsonPropertyName("generatedAt")] DateTimeOffset GeneratedAt,
    [property: JsonPropertyName("lastReset")] DateTimeOffset? LastReset,
    [property: JsonPropertyName("entries")] RankingEntry[] Entries,
    [property: JsonPropertyName("top3")] RankingEntry[]? Top3 = null);

/// <summary>
/// Each entry carries its own Unit string next to the decimal Value, so entries stay readable
/// outside the list that holds them.
/// </summary>
public sealed record RankingEntry(
    [property: JsonPropertyName("rank")] int Rank,
    [property: JsonPropertyName("driverId")] string DriverId,
    [property: JsonPropertyName("driverDisplay")] string DriverDisplay,
    [property: JsonPropertyName("value")] decimal Value,
    [property: JsonPropertyName("unit")] string Unit);

/// <summary>
/// Same shape as a ranking entry, extended with ClaimCount and DeltaPercent.
/// </summary>
public sealed record RankingChallengeEntry(
    [property: JsonPropertyName("rank")] int Rank,
    [property: JsonPropertyName("driverId")] string DriverId,
    [property: JsonPropertyName("driverDisplay")] string DriverDisplay,
    [property: JsonPropertyName("value")] decimal Value,
    [property: JsonPropertyName("unit")] string Unit,
    [property: JsonPropertyName("claimCount")] int ClaimCount,
    [property: JsonPropertyName("deltaPercent")] decimal DeltaPercent);

/// <summary>
/// Entries and Claimed are keyed by string, and those keys become JSON property names. Claimed uses
/// a HashSet per key, so a repeated value is stored once, and each set is written as a JSON array.
/// </summary>
public sealed record RankingChallengeStatus(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("periodDays")] int PeriodDays,
    [property: JsonPropertyName("startsAt")] DateTimeOffset? StartsAt,
    [property: JsonPropertyName("endsAt")] DateTimeOffset? EndsAt,
    [property: JsonPropertyName("remainingSeconds")] int RemainingSeconds,
    [property: JsonPropertyName("generatedAt")] DateTimeOffset GeneratedAt,
    [property: JsonPropertyName("aggregatorUrl")] string AggregatorUrl,
    [property: JsonPropertyName("entriesPerCategory")] int EntriesPerCategory,
    [property: JsonPropertyName("entries")] Dictionary<string, RankingChallengeEntry[]> Entries,
    [property: JsonPropertyName("claimed")] Dictionary<string, HashSet<string>> Claimed);

/// <summary>
/// Groups several ranked categories under one period, range and generation time.
/// </summary>
public sealed record TopTransportCategoryList(
    [property: JsonPropertyName("period")] string Period,
    [property: JsonPropertyName("range")] RankingRange Range,
    [property: JsonPropertyName("generatedAt")] DateTimeOffset GeneratedAt,
    [property: JsonPropertyName("lastReset")] DateTimeOffset? LastReset,
    [property: JsonPropertyName("categories")] TopTransportCategory[] Categories);

/// <summary>
/// Entries inside a category share the category's Unit, although each entry repeats its own.
/// </summary>
public sealed record TopTransportCategory(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("unit")] string Unit,
    [property: JsonPropertyName("entries")] TopTransportEntry[] Entries);

/// <summary>
/// Every parameter is positional and has no default, so constructing an entry in code requires all
/// of them. Value/Unit and ScoreValue/ScoreUnit/ScoreLabel are separate pairs, so an entry can
/// carry a ranked value and a differently labelled score together.
/// </summary>
public sealed record TopTransportEntry(
    [property: JsonPropertyName("rank")] int Rank,
    [property: JsonPropertyName("driverId")] string DriverId,
    [property: JsonPropertyName("driverDisplay")] string DriverDisplay,
    [property: JsonPropertyName("value")] decimal Value,
    [property: JsonPropertyName("unit")] string Unit,
    [property: JsonPropertyName("jobCount")] int JobCount,
    [property: JsonPropertyName("deliveredJobs")] int DeliveredJobs,
    [property: JsonPropertyName("cancelledJobs")] int CancelledJobs,
    [property: JsonPropertyName("onTimeJobs")] int OnTimeJobs,
    [property: JsonPropertyName("lateJobs")] int LateJobs,
    [property: JsonPropertyName("earlyJobs")] int EarlyJobs,
    [property: JsonPropertyName("plannedDrivingHours")] decimal PlannedDrivingHours,
    [property: JsonPropertyName("actualDrivingHours")] decimal ActualDrivingHours,
    [property: JsonPropertyName("restHours")] decimal RestHours,
    [property: JsonPropertyName("pauseHours")] decimal PauseHours,
    [property: JsonPropertyName("driverDistanceKm")] decimal DriverDistanceKm,
    [property: JsonPropertyName("averageSpeedKph")] decimal AverageSpeedKph,
    [property: JsonPropertyName("maxSpeedKph")] decimal MaxSpeedKph,
    [property: JsonPropertyName("plannedDistanceKm")] decimal PlannedDistanceKm,
    [property: JsonPropertyName("completionRate")] decimal CompletionRate,
    [property: JsonPropertyName("riskScore")] decimal RiskScore,
    [property: JsonPropertyName("riskLevel")] string RiskLevel,
    [property: JsonPropertyName("directionKey")] string DirectionKey,
    [property: JsonPropertyName("direction")] string Direction,
    [property: JsonPropertyName("scoreValue")] decimal ScoreValue,
    [property: JsonPropertyName("scoreUnit")] string ScoreUnit,
    [property: JsonPropertyName("scoreLabel")] string ScoreLabel);

/// <summary>
/// Position uses three decimal axes. Speed, fuel and damage are nullable, so a point can exist
/// without those readings.
/// </summary>
public sealed record JobRoutePointItem(
    [property: JsonPropertyName("sequence")] int Sequence,
    [property: JsonPropertyName("recordedAt")] DateTimeOffset RecordedAt,
    [property: JsonPropertyName("x")] decimal X,
    [property: JsonPropertyName("y")] decimal Y,
    [property: JsonPropertyName("z")] decimal Z,
    [property: JsonPropertyName("speedKph")] decimal? SpeedKph,
    [property: JsonPropertyName("fuelLiters")] decimal? FuelLiters,
    [property: JsonPropertyName("damage")] decimal? Damage);

/// <summary>
/// X and Z come last with null defaults, so events without a position can omit them in both JSON
/// and constructor calls.
/// </summary>
public sealed record JobTimelineEvent(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("eventType")] string EventType,
    [property: JsonPropertyName("occurredAt")] DateTimeOffset OccurredAt,
    [property: JsonPropertyName("receivedAt")] DateTimeOffset ReceivedAt,
    [property: JsonPropertyName("riskLevel")] string RiskLevel,
    [property: JsonPropertyName("signatureValid")] bool SignatureValid,
    [property: JsonPropertyName("details")] string Details,
    [property: JsonPropertyName("x")] decimal? X = null,
    [property: JsonPropertyName("z")] decimal? Z = null)
{
    /// <summary>
    /// The match is exact and case-sensitive. "JOB_STARTED" yields its German label, but
    /// "job_started" or any unlisted code falls through and returns the raw EventType. As a public
    /// get-only property, it is written out by System.Text.Json under its C# name and ignored when
    /// reading.
    /// </summary>
    public string EventLabel => EventType switch
    {
        "JOB_STARTED" => "Fahrt gestartet",
        "JOB_DELIVERED" => "Fahrt abgeschlossen",
        "JOB_CANCELLED" => "Fahrt abgebrochen",
        "JOB_PAUSED" => "Pause",
        "JOB_RESUMED" => "Fortgesetzt",
        "FINE" => "Bußgeld",
        "TOLL" => "Maut",
        "FERRY" => "Fähre",
        "TRAIN" => "Zug",
        "REFUEL" => "Tankstopp",
        "VEHICLE_WARNING" => "Fahrzeugwarnung",
        "POSITION_JUMP" => "Positionssprung",
        _ => EventType
    };

    /// <summary>
    /// Only the three listed levels get their own hex colour string. Any other value, including
    /// "LOW", lowercase variants or null, falls to the last colour.
    /// </summary>
    public string RiskColor => RiskLevel switch
    {
        "CRITICAL" => "#E35D6A",
        "SUSPICIOUS" => "#E7B94D",
        "NOTICE" => "#5FB8F5",
        _ => "#42D77D"
    };
}

/// <summary>
/// RoutePointCount travels as its own field, and nothing here ties it to RoutePoints.Count.
/// CanReview and GeneratedAt are carried alongside the job and its events.
/// </summary>
public sealed record JobDetailResponse(
    [property: JsonPropertyName("job")] JobDetailData Job,
    [property: JsonPropertyName("routePoints")] IReadOnlyList<JobRoutePointItem> RoutePoints,
    [property: JsonPropertyName("routePointCount")] int RoutePointCount,
    [property: JsonPropertyName("events")] IReadOnlyList<JobTimelineEvent> Events,
    [property: JsonPropertyName("canReview")] bool CanReview,
    [property: JsonPropertyName("generatedAt")] DateTimeOffset GeneratedAt);

/// <summary>
/// Holds only X and Z with no height axis, a flat position for plotting, plus an optional speed.
/// </summary>
public sealed record LiveMapPoint(
    [property: JsonPropertyName("recordedAt")] DateTimeOffset RecordedAt,
    [property: JsonPropertyName("x")] decimal X,
    [property: JsonPropertyName("z")] decimal Z,
    [property: JsonPropertyName("speedKph")] decimal? SpeedKph);
