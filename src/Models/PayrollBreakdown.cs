/*
 * Record of per-bonus job counts, with the average fuel consumption and the litres-per-100-km
 * threshold it is judged against, mapped to camelCase JSON names.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models
{
    public sealed record PayrollBreakdown(
        [property: JsonPropertyName("damageFreeJobs")] int DamageFreeJobs,
        [property: JsonPropertyName("onTimeJobs")] int OnTimeJobs,
        [property: JsonPropertyName("economicJobs")] int EconomicJobs,
        [property: JsonPropertyName("averageConsumption")] decimal AverageConsumption,
        [property: JsonPropertyName("economyThresholdLPer100Km")] decimal EconomyThresholdLPer100Km);
}
