/*
 * Records that hold a workshop overview payload and its cost-leader rows, with each JSON key set
 * by an attribute so it does not depend on the serializer's naming policy; WorkshopChoice pairs a
 * value with a display label.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record WorkshopChoice(string Value, string Label)
{
    /// <summary>
    /// Replaces the record's default ToString, which lists every member, so anything that displays
    /// the item through ToString shows only Label.
    /// </summary>
    public override string ToString()
    {
        return Label;
    }
}

public sealed record WorkshopCostLeaderItem(
    [property: JsonPropertyName("assetId")] string AssetId,
    [property: JsonPropertyName("assetLabel")] string AssetLabel,
    [property: JsonPropertyName("totalCost")] decimal TotalCost,
    [property: JsonPropertyName("orders")] int Orders);

public sealed record WorkshopOverview(
    [property: JsonPropertyName("canManage")] bool CanManage,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("summary")] WorkshopSummary Summary,
    [property: JsonPropertyName("assets")] IReadOnlyList<WorkshopAssetOption> Assets,
    [property: JsonPropertyName("orders")] IReadOnlyList<WorkshopOrderItem> Orders,
    [property: JsonPropertyName("schedules")] IReadOnlyList<WorkshopScheduleItem> Schedules,
    [property: JsonPropertyName("deadlines")] IReadOnlyList<WorkshopDeadlineItem> Deadlines,
    [property: JsonPropertyName("costLeaders")] IReadOnlyList<WorkshopCostLeaderItem> CostLeaders);
