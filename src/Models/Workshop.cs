/*
 * Two immutable records whose properties serialize under the JSON names in their attributes: one
 * carries workshop counts and costs, the other describes an asset offered for selection, with a
 * German status label.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record WorkshopSummary(
    [property: JsonPropertyName("open")] int Open,
    [property: JsonPropertyName("inWorkshop")] int InWorkshop,
    [property: JsonPropertyName("overdue")] int Overdue,
    [property: JsonPropertyName("dueSoon")] int DueSoon,
    [property: JsonPropertyName("monthlyCost")] decimal MonthlyCost,
    [property: JsonPropertyName("totalCost")] decimal TotalCost);

public sealed record WorkshopAssetOption(
    [property: JsonPropertyName("assetType")] string AssetType,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("odometerKm")] decimal OdometerKm,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("assignedMemberId")] string AssignedMemberId)
{
    /// <summary>
    /// Maps known status codes to German display text; any other code, including different casing,
    /// is returned unchanged.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "AVAILABLE" => "Verfügbar",
        "ASSIGNED" => "Zugewiesen",
        "IN_USE" => "Im Einsatz",
        "MAINTENANCE" => "In Werkstatt",
        "DAMAGED" => "Beschädigt",
        "RETIRED" => "Ausgemustert",
        _ => Status
    };

    /// <summary>
    /// Any code that formats an option as text shows its Label.
    /// </summary>
    public override string ToString() => Label;
}
