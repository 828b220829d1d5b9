/*
 * Holds one member's payroll result as an immutable record, mapped to JSON through fixed property
 * names, with three computed values derived from the stored amounts and scores for display.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// The gross, deduction and net totals are stored as supplied and are not recomputed here from the
/// component amounts.
/// </summary>
public sealed record PayrollItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("memberId")] string MemberId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("compensationModel")] string CompensationModel,
    [property: JsonPropertyName("completedJobs")] int CompletedJobs,
    [property: JsonPropertyName("rejectedJobs")] int RejectedJobs,
    [property: JsonPropertyName("distanceKm")] decimal DistanceKm,
    [property: JsonPropertyName("fixedAmount")] decimal FixedAmount,
    [property: JsonPropertyName("jobAmount")] decimal JobAmount,
    [property: JsonPropertyName("kilometerAmount")] decimal KilometerAmount,
    [property: JsonPropertyName("damageFreeBonusAmount")] decimal DamageFreeBonusAmount,
    [property: JsonPropertyName("onTimeBonusAmount")] decimal OnTimeBonusAmount,
    [property: JsonPropertyName("economyBonusAmount")] decimal EconomyBonusAmount,
    [property: JsonPropertyName("fineDeductionAmount")] decimal FineDeductionAmount,
    [property: JsonPropertyName("damageDeductionAmount")] decimal DamageDeductionAmount,
    [property: JsonPropertyName("rejectedDeductionAmount")] decimal RejectedDeductionAmount,
    [property: JsonPropertyName("grossAmount")] decimal GrossAmount,
    [property: JsonPropertyName("deductionAmount")] decimal DeductionAmount,
    [property: JsonPropertyName("netAmount")] decimal NetAmount,
    [property: JsonPropertyName("safetyScore")] decimal SafetyScore,
    [property: JsonPropertyName("economyScore")] decimal EconomyScore,
    [property: JsonPropertyName("performanceScore")] decimal PerformanceScore,
    [property: JsonPropertyName("breakdown")] PayrollBreakdown Breakdown)
{
    // Adds only the three bonus parts, so 10 + 5 + 2.5 gives 17.5; deductions do not affect it.
    public decimal BonusAmount => DamageFreeBonusAmount + OnTimeBonusAmount + EconomyBonusAmount;
    // Uses the current culture, so 1234.5 shows as "1,234.50" under en-US.
    public string NetText => $"{NetAmount:N2}";
    // Scores of 90 or more get the first colour, scores from 70 up to 90 get the second, and lower
    // scores get the third.
    public string SafetyColor => SafetyScore >= 90 ? "#42D77D" : SafetyScore >= 70 ? "#F4A62A" : "#FF5969";
}
