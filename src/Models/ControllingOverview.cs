/*
 * Declares immutable records that System.Text.Json maps to and from JSON: one aggregate overview
 * made of nested records and read-only lists, plus two small value/label pairs used as selectable
 * options.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, so serialization uses
/// these camelCase names.
/// </summary>
public sealed record ControllingOverview(
    [property: JsonPropertyName("period")] ControllingPeriod Period,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("canManage")] bool CanManage,
    [property: JsonPropertyName("config")] ControllingConfig Config,
    [property: JsonPropertyName("summary")] ControllingSummary Summary,
    [property: JsonPropertyName("goals")] ControllingGoals Goals,
    [property: JsonPropertyName("alerts")] IReadOnlyList<ControllingAlert> Alerts,
    [property: JsonPropertyName("drivers")] IReadOnlyList<ControllingDriverItem> Drivers,
    [property: JsonPropertyName("vehicles")] IReadOnlyList<ControllingVehicleItem> Vehicles,
    [property: JsonPropertyName("jobs")] IReadOnlyList<ControllingJobItem> Jobs,
    [property: JsonPropertyName("trends")] IReadOnlyList<ControllingTrendItem> Trends,
    [property: JsonPropertyName("recurringCosts")] ControllingRecurringCosts RecurringCosts,
    [property: JsonPropertyName("maintenancePolicy")] ControllingMaintenancePolicy MaintenancePolicy);

/// <summary>
/// Without JsonPropertyName attributes, JSON names follow the serializer's naming policy.
/// </summary>
public sealed record ControllingMonthOption(string Value, string Label)
{
    /// <summary>
    /// Anything that formats this as text, such as a list control, shows Label instead of the
    /// record's generated member listing.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record PersonnelPeriod(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("label")] string Label);
