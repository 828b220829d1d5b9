/*
 * Records that carry a fleet overview in JSON, with the wire names fixed by JsonPropertyName: a
 * summary of counts and total value, the asset list, the member options and the maintenance
 * entries. FleetChoice is a separate value/label pair that displays as its label.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record FleetSummary(
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("trucks")] int Trucks,
    [property: JsonPropertyName("trailers")] int Trailers,
    [property: JsonPropertyName("available")] int Available,
    [property: JsonPropertyName("inUse")] int InUse,
    [property: JsonPropertyName("attention")] int Attention,
    [property: JsonPropertyName("totalValue")] decimal TotalValue);

public sealed record FleetMemberOption(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("displayName")] string DisplayName);

/// <summary>
/// OdometerKm and Cost are nullable, so an entry can have no odometer reading or no recorded cost.
/// </summary>
public sealed record FleetMaintenanceItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("assetId")] string AssetId,
    [property: JsonPropertyName("assetType")] string AssetType,
    [property: JsonPropertyName("assetLabel")] string AssetLabel,
    [property: JsonPropertyName("performedAt")] DateTimeOffset PerformedAt,
    [property: JsonPropertyName("odometerKm")] decimal? OdometerKm,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("cost")] decimal? Cost)
{
    /// <summary>
    /// A null Cost reads "ohne Kosten". Otherwise N2 uses the current culture, so 1234.5 becomes
    /// "1,234.50 €" under an English culture.
    /// </summary>
    public string CostText => Cost is { } value ? $"{value:N2} €" : "ohne Kosten";
}

public sealed record FleetOverview(
    [property: JsonPropertyName("canManage")] bool CanManage,
    [property: JsonPropertyName("summary")] FleetSummary Summary,
    [property: JsonPropertyName("assets")] IReadOnlyList<FleetListItem> Assets,
    [property: JsonPropertyName("members")] IReadOnlyList<FleetMemberOption> Members,
    [property: JsonPropertyName("maintenance")] IReadOnlyList<FleetMaintenanceItem> Maintenance);

public sealed record FleetChoice(string Value, string Label)
{
    /// <summary>
    /// Replaces the record's generated member listing, so turning a FleetChoice into text shows
    /// only Label.
    /// </summary>
    public override string ToString() => Label;
}
