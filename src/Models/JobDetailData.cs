/*
 * Deserializes one job report from camelCase JSON and turns its raw values into German display
 * texts, hex colours and a 0–100 evaluation for the desktop job report. Missing values fall back
 * to placeholder words or count as zero. The distance properties build on each other: deviation in
 * km, then percent, then text and colour. EvaluationScore takes Summary's overall score and
 * subtracts points for damage, fines, position jumps, signal gaps, risk level and route deviation.
 * EvaluationLabel and EvaluationColor map that score, and EvaluationReasons lists the findings
 * behind it.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// Vollständige Fahrtdaten für den lokalen Desktop-Fahrtenbericht.
/// </summary>
public sealed record JobDetailData(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("riskLevel")] string RiskLevel,
    [property: JsonPropertyName("game")] string? Game,
    [property: JsonPropertyName("jobMarket")] string JobMarket,
    [property: JsonPropertyName("jobSource")] string? JobSource,
    [property: JsonPropertyName("startedAt")] DateTimeOffset StartedAt,
    [property: JsonPropertyName("endedAt")] DateTimeOffset? EndedAt,
    [property: JsonPropertyName("sourceCity")] string? SourceCity,
    [property: JsonPropertyName("destinationCity")] string? DestinationCity,
    [property: JsonPropertyName("sourceCompany")] string? SourceCompany,
    [property: JsonPropertyName("destinationCompany")] string? DestinationCompany,
    [property: JsonPropertyName("cargoName")] string? CargoName,
    [property: JsonPropertyName("cargoWeightKg")] int? CargoWeightKg,
    [property: JsonPropertyName("truckName")] string? TruckName,
    [property: JsonPropertyName("trailerName")] string? TrailerName,
    [property: JsonPropertyName("plannedDistanceKm")] decimal? PlannedDistanceKm,
    [property: JsonPropertyName("drivenDistanceKm")] decimal? DrivenDistanceKm,
    [property: JsonPropertyName("durationSeconds")] int? DurationSeconds,
    [property: JsonPropertyName("averageSpeedKph")] decimal? AverageSpeedKph,
    [property: JsonPropertyName("maximumSpeedKph")] decimal? MaximumSpeedKph,
    [property: JsonPropertyName("fuelConsumedLiters")] decimal? FuelConsumedLiters,
    [property: JsonPropertyName("income")] decimal? Income,
    [property: JsonPropertyName("tollCost")] decimal? TollCost,
    [property: JsonPropertyName("ferryCost")] decimal? FerryCost,
    [property: JsonPropertyName("trainCost")] decimal? TrainCost,
    [property: JsonPropertyName("fineCost")] decimal? FineCost,
    [property: JsonPropertyName("truckDamagePercent")] decimal? TruckDamagePercent,
    [property: JsonPropertyName("trailerDamagePercent")] decimal? TrailerDamagePercent,
    [property: JsonPropertyName("cargoDamagePercent")] decimal? CargoDamagePercent,
    [property: JsonPropertyName("telemetryVersion")] string? TelemetryVersion,
    [property: JsonPropertyName("clientVersion")] string? ClientVersion,
    [property: JsonPropertyName("internalReviewNote")] string? InternalReviewNote,
    [property: JsonPropertyName("driver")] JobDetailDriver Driver,
    [property: JsonPropertyName("device")] JobDetailDevice Device,
    [property: JsonPropertyName("contractAssignment")] JobContractAssignment? ContractAssignment,
    [property: JsonPropertyName("summary")] JobDetailSummary Summary,
    [property: JsonPropertyName("reviews")] IReadOnlyList<JobReviewItem> Reviews)
{
    // Missing cities become fixed placeholder words, so the route text always has both ends.
    public string RouteText =>
        $"{SourceCity ?? "Start"} → {DestinationCity ?? "Ziel"}";

    public string CompanyRouteText =>
        $"{SourceCompany ?? "Abholung"} → {DestinationCompany ?? "Lieferung"}";

    // World of Trucks wins if either the source value or one of the two external market values
    // matches; only otherwise does a present contract assignment separate assigned jobs from free
    // ones.
    public string SourceLabel =>
        JobSource == "WORLD_OF_TRUCKS" || JobMarket is "external_contracts" or "external_market"
            ? "World of Trucks"
            : ContractAssignment is null ? "Freie SCS-Fahrt" : "PELRETIA-Auftrag";

    public string DurationText
    {
        get
        {
            // Without a duration the report shows a dash instead of "0 min".
            if (DurationSeconds is not { } totalSeconds) return "—";
            var time = TimeSpan.FromSeconds(totalSeconds);
            // Seconds are dropped, for example 5400 s gives "1 h 30 min"; Math.Max turns very
            // short jobs such as 30 s into "1 min" rather than "0 min".
            return time.TotalHours >= 1
                ? $"{(int)time.TotalHours} h {time.Minutes:00} min"
                : $"{Math.Max(1, time.Minutes)} min";
        }
    }

    public string CargoText =>
        CargoWeightKg is { } weight
            ? $"{CargoName ?? "Unbekannte Fracht"} · {weight:N0} kg"
            : CargoName ?? "Unbekannte Fracht";

    // Blank names are skipped, so one name appears without a separator and two missing names give
    // an empty string.
    public string VehicleText =>
        string.Join(" · ", new[] { TruckName, TrailerName }.Where(value => !string.IsNullOrWhiteSpace(value)));

    // Unknown status codes are shown unchanged rather than hidden.
    public string StatusLabel => Status switch
    {
        "RECORDING" => "Wird aufgezeichnet",
        "COMPLETED" => "Abgeschlossen",
        "UNDER_REVIEW" => "In Prüfung",
        "APPROVED" => "Freigegeben",
        "REJECTED" => "Abgelehnt",
        "ABORTED" => "Abgebrochen",
        "INVALID" => "Ungültig",
        _ => Status
    };

    // COMPLETED, ABORTED and unknown codes share the neutral grey.
    public string StatusColor => Status switch
    {
        "APPROVED" => "#42D77D",
        "REJECTED" or "INVALID" => "#E35D6A",
        "UNDER_REVIEW" => "#E7B94D",
        "RECORDING" => "#5FB8F5",
        _ => "#A7AEB7"
    };

    // Null damage values count as 0, so a job with no damage data has a maximum of 0.
    public decimal MaximumDamage =>
        Math.Max(TruckDamagePercent ?? 0, Math.Max(TrailerDamagePercent ?? 0, CargoDamagePercent ?? 0));


    public decimal TotalCosts =>
        (TollCost ?? 0) + (FerryCost ?? 0) + (TrainCost ?? 0) + (FineCost ?? 0);

    // Positive values mean the driven route was longer than planned; null if either distance is
    // missing.
    public decimal? DistanceDeviationKm =>
        PlannedDistanceKm is { } planned && DrivenDistanceKm is { } driven
            ? driven - planned
            : null;

    // Requiring planned > 0 avoids division by zero; planned 200 km and driven 210 km give 10 km,
    // which is 5 %.
    public decimal? DistanceDeviationPercent =>
        PlannedDistanceKm is > 0 && DistanceDeviationKm is { } deviation
            ? deviation / PlannedDistanceKm.Value * 100m
            : null;

    // The three-part format forces an explicit sign and shows zero as "0.0".
    public string DistanceComparisonText =>
        DistanceDeviationKm is null
            ? "Kein Soll-/Ist-Vergleich möglich"
            : DistanceDeviationKm >= 0
                ? $"{DistanceDeviationKm.Value:N1} km länger ({(DistanceDeviationPercent ?? 0):+0.0;-0.0;0.0} %)"
                : $"{Math.Abs(DistanceDeviationKm.Value):N1} km kürzer ({(DistanceDeviationPercent ?? 0):+0.0;-0.0;0.0} %)";

    public string DistanceComparisonColor
    {
        get
        {
            // A missing comparison counts as 0 % and is therefore green; up to 3 % is green, up to
            // 8 % amber, above that red.
            var percentage = Math.Abs(DistanceDeviationPercent ?? 0);
            return percentage <= 3 ? "#42D77D" : percentage <= 8 ? "#E7B94D" : "#E35D6A";
        }
    }

    public int EvaluationScore
    {
        get
        {
            // Without a server-side overall score the calculation starts from a full 100.
            var score = Summary?.OverallScore ?? 100;
            // Each damage percent costs 3 points and has no cap.
            var deductions = MaximumDamage * 3;
            // One point per 100 of fines, capped at 20 points.
            deductions += Math.Min(20, (FineCost ?? 0) / 100);
            // Speeding is deducted only when no overall score exists: one point per minute, capped
            // at 18.
            if (Summary?.OverallScore is null)
            {
                deductions += Math.Min(18, (Summary?.SpeedingSeconds ?? 0) / 60m);
            }

            // Position jumps cost 7 points and signal gaps 3 points each, without a cap.
            deductions += (Summary?.PositionJumpCount ?? 0) * 7;
            deductions += (Summary?.MissingIntervalCount ?? 0) * 3;
            deductions += RiskLevel switch
            {
                "CRITICAL" => 30,
                "SUSPICIOUS" => 16,
                "NOTICE" => 6,
                _ => 0
            };
            var deviation = Math.Abs(DistanceDeviationPercent ?? 0);
            // Only deviation beyond 5 % counts: 13 % gives (13 − 5) × 0.75 = 6 points, and the
            // 15-point cap is reached at 25 %.
            if (deviation > 5) deductions += Math.Min(15, (deviation - 5) * 0.75m);
            // Example with no summary data: 100 − 12 (4 % damage) − 5 (500 fines) − 6 (NOTICE) =
            // 77, which is "Gut". Clamping keeps heavy deductions at 0, and decimal Math.Round
            // rounds halves to even.
            return (int)Math.Round(Math.Clamp(score - deductions, 0, 100));
        }
    }

    // Both label and colour recompute EvaluationScore on every access and use the same 90/75/60
    // bounds.
    public string EvaluationLabel => EvaluationScore switch
    {
        >= 90 => "Ausgezeichnet",
        >= 75 => "Gut",
        >= 60 => "Prüfen",
        _ => "Kritisch"
    };

    public string EvaluationColor => EvaluationScore switch
    {
        >= 90 => "#42D77D",
        >= 75 => "#5FB8F5",
        >= 60 => "#E7B94D",
        _ => "#E35D6A"
    };

    public IReadOnlyList<string> EvaluationReasons
    {
        // Lists findings in a fixed order. Harsh driving, idling, over-revving and vehicle
        // warnings appear here without affecting the score, and speeding appears even when an
        // overall score means it was not deducted.
        get
        {
            var reasons = new List<string>();
            // The 5 % threshold matches the threshold of the deviation deduction in
            // EvaluationScore.
            if (Math.Abs(DistanceDeviationPercent ?? 0) > 5) reasons.Add($"Streckenabweichung {DistanceDeviationPercent:+0.0;-0.0;0.0} %");
            if (MaximumDamage > 0) reasons.Add($"Maximaler Schaden {MaximumDamage:N1} %");
            if ((FineCost ?? 0) > 0) reasons.Add($"Bußgelder {FineCost:N0} €");
            // The null-forgiving operator relies on the preceding count check, which is only true
            // when Summary is present.
            if ((Summary?.SpeedingSeconds ?? 0) > 0) reasons.Add($"Tempolimit {Summary!.SpeedingText}");
            if ((Summary?.PositionJumpCount ?? 0) > 0) reasons.Add($"{Summary!.PositionJumpCount} Positionssprung/-sprünge");
            if ((Summary?.MissingIntervalCount ?? 0) > 0) reasons.Add($"{Summary!.MissingIntervalCount} Signallücke/-lücken");
            if ((Summary?.HarshBrakeCount ?? 0) > 0) reasons.Add($"{Summary!.HarshBrakeCount} starke Bremsung(en)");
            if ((Summary?.HarshAccelerationCount ?? 0) > 0) reasons.Add($"{Summary!.HarshAccelerationCount} starke Beschleunigung(en)");
            if ((Summary?.HarshSteeringCount ?? 0) > 0) reasons.Add($"{Summary!.HarshSteeringCount} hektische Lenkbewegung(en)");
            // Idling under one minute is not listed.
            if ((Summary?.IdleSeconds ?? 0) >= 60) reasons.Add($"{Summary!.IdleText} Leerlauf");
            if ((Summary?.EngineOverRevSeconds ?? 0) > 0) reasons.Add($"{Summary!.EngineOverRevSeconds} s hoher Drehzahlbereich");
            if ((Summary?.VehicleWarningCount ?? 0) > 0) reasons.Add($"{Summary!.VehicleWarningCount} Fahrzeugwarnung(en)");
            // An empty list is replaced by one neutral entry, so the report always has at least
            // one line.
            if (reasons.Count == 0) reasons.Add("Keine auffälligen Abzüge");
            return reasons;
        }
    }
}
