/*
 * Holds one driver's aggregated job, distance, fuel and money figures, bound to camelCase JSON
 * keys, and derives a display colour from the sign of the profit.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record ControllingDriverItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("jobs")] int Jobs,
    [property: JsonPropertyName("distanceKm")] decimal DistanceKm,
    [property: JsonPropertyName("fuelLiters")] decimal FuelLiters,
    [property: JsonPropertyName("revenue")] decimal Revenue,
    [property: JsonPropertyName("expenses")] decimal Expenses,
    [property: JsonPropertyName("profit")] decimal Profit,
    [property: JsonPropertyName("costPerKm")] decimal CostPerKm,
    [property: JsonPropertyName("profitPerKm")] decimal ProfitPerKm)
{
    /// <summary>
    /// Zero counts as non-negative, so Profit 0 gets the first colour and only a negative value
    /// such as -0.01 gets the second.
    /// </summary>
    public string ProfitColor =>
        Profit >= 0 ? "#42D77D" : "#EF6672";
}
