/*
 * Holds one vehicle's aggregated usage and money figures, read from camelCase JSON keys, and
 * derives two display values from them. One is a colour chosen by the sign of the profit. The
 * other is a German attention label built from the service flag and the status code.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record ControllingVehicleItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("internalNumber")] string InternalNumber,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("jobs")] int Jobs,
    [property: JsonPropertyName("distanceKm")] decimal DistanceKm,
    [property: JsonPropertyName("durationSeconds")] int DurationSeconds,
    [property: JsonPropertyName("revenue")] decimal Revenue,
    [property: JsonPropertyName("expenses")] decimal Expenses,
    [property: JsonPropertyName("serviceDue")] bool ServiceDue,
    [property: JsonPropertyName("profit")] decimal Profit,
    [property: JsonPropertyName("costPerKm")] decimal CostPerKm,
    [property: JsonPropertyName("utilizationPercent")] decimal UtilizationPercent)
{
    /// <summary>
    /// Uses the same rule as the driver record: Profit 0 counts as non-negative.
    /// </summary>
    public string ProfitColor =>
        Profit >= 0 ? "#42D77D" : "#EF6672";

    /// <summary>
    /// ServiceDue is checked before Status, so a vehicle with ServiceDue true and Status "IN_USE"
    /// shows "Wartung fällig". Status codes are matched exactly, and an unmatched code such as
    /// "LOST" is returned unchanged.
    /// </summary>
    public string AttentionText =>
        ServiceDue ? "Wartung fällig" :
        Status switch
        {
            "AVAILABLE" => "Verfügbar",
            "ASSIGNED" => "Zugewiesen",
            "IN_USE" => "Im Einsatz",
            "MAINTENANCE" => "Wartung",
            "DAMAGED" => "Beschädigt",
            "RETIRED" => "Ausgemustert",
            _ => Status
        };
}
