/*
 * Describes one driver on the company live map as a JSON-serialized record of raw job, telemetry
 * and vehicle values, plus computed display properties that turn those values into German text, a
 * progress percentage, a compass direction and status colors. Most nullable fields fall back to a
 * placeholder text instead of failing. Several properties build on each other: MapPoints feeds
 * DirectionText, and SourceLabel feeds ActivityText. The computed properties have no
 * JsonPropertyName attribute.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// Read-Model for a company live-map driver marker.
/// </summary>
public sealed record LiveDriverItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("startedAt")] DateTimeOffset? StartedAt,
    [property: JsonPropertyName("sourceCity")] string? SourceCity,
    [property: JsonPropertyName("destinationCity")] string? DestinationCity,
    [property: JsonPropertyName("cargoName")] string? CargoName,
    [property: JsonPropertyName("currentSpeedKph")] decimal? CurrentSpeedKph,
    [property: JsonPropertyName("remainingDistanceKm")] decimal? RemainingDistanceKm,
    [property: JsonPropertyName("lastTelemetryAt")] DateTimeOffset? LastTelemetryAt,
    [property: JsonPropertyName("riskLevel")] string? RiskLevel,
    [property: JsonPropertyName("driver")] JobDriver Driver,
    [property: JsonPropertyName("contractAssignment")] JobContractAssignment? ContractAssignment,
    [property: JsonPropertyName("connectionAgeSeconds")] int? ConnectionAgeSeconds,
    [property: JsonPropertyName("alerts")] IReadOnlyList<string> Alerts,
    [property: JsonPropertyName("jobMarket")] string? JobMarket = null,
    [property: JsonPropertyName("jobSource")] string? JobSource = null,
    [property: JsonPropertyName("isRecording")] bool IsRecording = false,
    [property: JsonPropertyName("liveStatus")] string LiveStatus = "OFFLINE",
    [property: JsonPropertyName("statusLabel")] string StatusLabel = "Nicht unterwegs",
    [property: JsonPropertyName("clientVersion")] string? ClientVersion = null,
    [property: JsonPropertyName("sourceCompany")] string? SourceCompany = null,
    [property: JsonPropertyName("destinationCompany")] string? DestinationCompany = null,
    [property: JsonPropertyName("cargoWeightKg")] int? CargoWeightKg = null,
    [property: JsonPropertyName("truckName")] string? TruckName = null,
    [property: JsonPropertyName("trailerName")] string? TrailerName = null,
    [property: JsonPropertyName("plannedDistanceKm")] decimal? PlannedDistanceKm = null,
    [property: JsonPropertyName("drivenDistanceKm")] decimal? DrivenDistanceKm = null,
    [property: JsonPropertyName("liveRoute")] IReadOnlyList<LiveMapPoint>? LiveRoute = null,
    [property: JsonPropertyName("maximumDamagePercent")] decimal MaximumDamagePercent = 0m
)
{
    // Swaps a missing route for an empty list, so DirectionText can count and index points without
    // a null check.
    public IReadOnlyList<LiveMapPoint> MapPoints => LiveRoute ?? Array.Empty<LiveMapPoint>();
    // World of Trucks wins if either JobSource or JobMarket marks the job as external; otherwise
    // the contract title is used, and with no assignment the free-trip label.
    public string SourceLabel => JobSource == "WORLD_OF_TRUCKS" || JobMarket is "external_contracts" or "external_market"
        ? "World of Trucks"
        : ContractAssignment?.Contract.Title ?? "Freie SCS-Fahrt";
    // While recording, the job source is shown; otherwise the status label, which defaults to the
    // not-driving text.
    public string ActivityText => IsRecording ? SourceLabel : StatusLabel;
    public string RouteText => IsRecording
        ? $"{SourceCity ?? "Start"} → {DestinationCity ?? "Ziel"}"
        : "Keine laufende Fahrt";
    public string CompanyRouteText => $"{SourceCompany ?? "Abholung"} → {DestinationCompany ?? "Lieferung"}";
    // The weight is appended only when known; N0 groups thousands by the current culture, for
    // example 18500 as 18,500 or 18.500.
    public string CargoText => CargoWeightKg is { } weight
        ? $"{CargoName ?? "Unbekannte Fracht"} · {weight:N0} kg"
        : CargoName ?? "Fracht wird ermittelt";
    public string VehicleText
    {
        get
        {
            // Blank names are dropped before joining, so a truck with no trailer gives just the
            // truck name and no dangling separator.
            var vehicle = string.Join(" · ", new[] { TruckName, TrailerName }.Where(value => !string.IsNullOrWhiteSpace(value)));
            return string.IsNullOrWhiteSpace(vehicle) ? "Fahrzeug wird ermittelt" : vehicle;
        }
    }
    public string SpeedText => CurrentSpeedKph is { } speed ? $"{speed:N0} km/h" : "—";
    public string RemainingText => RemainingDistanceKm is { } remaining
        ? $"{remaining:N0} km Rest"
        : "Reststrecke wird ermittelt";
    public string ProgressText
    {
        get
        {
        // The driven/planned form needs both values and a positive plan; otherwise only the driven
        // distance is shown, if known.
        if (DrivenDistanceKm is { } driven && PlannedDistanceKm is { } planned && planned > 0)
        {
            return $"{driven:N0} / {PlannedDistanceKm:N0} km";
        }
        return DrivenDistanceKm is { } gathered ? $"{gathered:N0} km gefahren" : "Fortschritt wird ermittelt";
        }
    }
    public double ProgressPercent
    {
        get
        {
            // Without a driven distance there is nothing to measure, so progress stays at zero.
            if (DrivenDistanceKm is not { } driven)
            {
                return 0;
            }
            // A positive planned distance is preferred; otherwise the total is driven plus
            // remaining, e.g. 120 driven and 80 remaining give 200, so 60 %.
            var planned = PlannedDistanceKm is { } plannedDistance && plannedDistance > 0
                ? plannedDistance
                : RemainingDistanceKm is { } remaining && remaining > 0 ? driven + remaining : 0;
            // A total of zero leaves progress at 0, which also avoids dividing by zero; the clamp
            // keeps driven distances beyond the plan at 100.
            return planned <= 0
                ? 0
                : (double)Math.Clamp((driven / planned) * 100m, 0m, 100m);
        }
    }
    // The signal age is shown only while recording and only if known; in every other case the text
    // reports the client version, or that no client is connected.
    public string SignalText => IsRecording && ConnectionAgeSeconds is { } signalAge
        ? $"Signal vor {signalAge}s"
        : ClientVersion is null ? "Kein Client verbunden" : $"Client {ClientVersion}";
    public string AlertCountText => Alerts.Count == 0 ? "Keine Warnungen" : $"{Alerts.Count} Hinweise";
    // Known alert codes map to German labels, and unknown codes pass through unchanged; DAMAGE
    // adds the maximum damage with one decimal place.
    public string AlertSummary => Alerts.Count == 0
        ? "Keine Warnungen"
        : string.Join(" · ", Alerts.Select(alert => alert switch
        {
            "NO_TELEMETRY" => "Keine Telemetrie",
            "TELEMETRY_DELAY" => "Signal verzögert",
            "CONNECTION_STALE" => "Signal verloren",
            "LONG_RUNNING" => "Lange Fahrt",
            "UNASSIGNED_JOB" => "Freie Fahrt",
            "DAMAGE" => $"Schaden {MaximumDamagePercent:N1} %",
            "RISK_NOTICE" => "Plausibilitätshinweis",
            "RISK_SUSPICIOUS" => "Verdächtige Daten",
            "RISK_CRITICAL" => "Kritische Daten",
            _ => alert
        }));
    public string DirectionText
    {
        get
        {
            if (MapPoints.Count < 2)
            {
                return "Richtung wird ermittelt";
            }
            // Only the last two route points are compared, so the direction reflects the most
            // recent movement.
            var previous = MapPoints[^2];
            var latest = MapPoints[^1];
            var deltaX = (double)(latest.X - previous.X);
            var deltaZ = (double)(latest.Z - previous.Z);
            // If the X and Z changes add up to less than 0.01, the truck counts as standing, and
            // no bearing is computed from noise.
            if (Math.Abs(deltaX) + Math.Abs(deltaZ) < 0.01)
            {
                return "Steht";
            }

            // In ETS2 map coordinates the forward axis is negative Z; north is therefore the negative delta.
            var bearing = (Math.Atan2(deltaX, -deltaZ) * 180 / Math.PI + 360) % 360;
            // Atan2 yields -180 to 180 degrees; adding 360 and taking modulo 360 maps this to 0 to
            // 360. For example, deltaX 10 and deltaZ -10 give 45 degrees, which is NO. Each sector
            // is 45 degrees wide and centred on its compass point.
            var direction = bearing switch
            {
                < 22.5 or >= 337.5 => "N",
                < 67.5 => "NO",
                < 112.5 => "O",
                < 157.5 => "SO",
                < 202.5 => "S",
                < 247.5 => "SW",
                < 292.5 => "W",
                _ => "NW"
            };
            return $"Richtung {direction}";
        }
    }
    public string AlertCountColor => Alerts.Count > 0 ? "#E35D6A" : "#42D77D";
    // Active states are green, delayed or consent-pending states are amber, a stale connection is
    // red, and anything else, including the default OFFLINE, is grey.
    public string LiveStatusColor => LiveStatus switch
    {
        "DRIVING" or "IDLE" or "READY" => "#42D77D",
        "TELEMETRY_DELAY" or "CONSENT_REQUIRED" => "#E7B94D",
        "CONNECTION_STALE" => "#E35D6A",
        _ => "#8A929C"
    };
}
