/*
 * Immutable record for one member's compensation plan, bound to camelCase JSON names, with two
 * computed labels that turn the pay model and member status codes into German display text.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models
{
    /// <summary>
    /// Monetary fields are decimal, so pay amounts avoid binary floating-point rounding;
    /// DeductFines and IsActive are the only flags.
    /// </summary>
    public sealed record DriverCompensationPlanItem(
        [property: JsonPropertyName("memberId")] string MemberId,
        [property: JsonPropertyName("displayName")] string DisplayName,
        [property: JsonPropertyName("memberStatus")] string MemberStatus,
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("model")] string Model,
        [property: JsonPropertyName("fixedMonthly")] decimal FixedMonthly,
        [property: JsonPropertyName("perJob")] decimal PerJob,
        [property: JsonPropertyName("perKm")] decimal PerKm,
        [property: JsonPropertyName("damageFreeBonus")] decimal DamageFreeBonus,
        [property: JsonPropertyName("onTimeBonus")] decimal OnTimeBonus,
        [property: JsonPropertyName("economyBonus")] decimal EconomyBonus,
        [property: JsonPropertyName("economyThresholdLPer100Km")] decimal EconomyThresholdLPer100Km,
        [property: JsonPropertyName("deductFines")] bool DeductFines,
        [property: JsonPropertyName("damageDeductionPerPercent")] decimal DamageDeductionPerPercent,
        [property: JsonPropertyName("rejectedJobDeduction")] decimal RejectedJobDeduction,
        [property: JsonPropertyName("isActive")] bool IsActive)
    {
        /// <summary>
        /// Matching is exact and case-sensitive, so "fixed" or an unlisted code such as "HOURLY" is
        /// shown as-is rather than translated.
        /// </summary>
        public string ModelLabel => Model switch
        {
            "FIXED" => "Fixgehalt",
            "PER_JOB" => "Je Fahrt",
            "PER_KM" => "Je Kilometer",
            "HYBRID" => "Kombiniert",
            _ => Model
        };

        /// <summary>
        /// Unknown or differently cased status codes fall through unchanged, so a null MemberStatus
        /// yields a null label.
        /// </summary>
        public string StatusLabel => MemberStatus switch
        {
            "ACTIVE" => "Aktiv",
            "PROBATION" => "Probezeit",
            "SUSPENDED" => "Gesperrt",
            _ => MemberStatus
        };
    }
}
