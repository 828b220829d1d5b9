/*
 * Immutable records map camelCase JSON fields onto per-job financials, trend buckets,
 * recurring-cost totals and maintenance blocking status. Each JsonPropertyName attribute fixes the
 * wire name, so renaming a C# parameter leaves the JSON contract unchanged.
 */
using System;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record ControllingJobItem(
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("route")] string Route,
	[property: JsonPropertyName("cargoName")] string CargoName,
	[property: JsonPropertyName("driver")] string Driver,
	[property: JsonPropertyName("vehicle")] string Vehicle,
	[property: JsonPropertyName("endedAt")] DateTimeOffset? EndedAt,
	[property: JsonPropertyName("distanceKm")] decimal DistanceKm,
	[property: JsonPropertyName("fuelLiters")] decimal FuelLiters,
	[property: JsonPropertyName("revenue")] decimal Revenue,
	[property: JsonPropertyName("expenses")] decimal Expenses,
	[property: JsonPropertyName("profit")] decimal Profit,
	[property: JsonPropertyName("costPerKm")] decimal CostPerKm) {
	/// <summary>
	/// Zero profit counts as non-negative and gets the first colour; only a strictly negative
	/// Profit, such as -0.01, gets the second.
	/// </summary>
	public string ProfitColor => Profit >= 0 ? "#42D77D" : "#EF6672";
}

public sealed record ControllingTrendItem(
	[property: JsonPropertyName("key")] string Key,
	[property: JsonPropertyName("label")] string Label,
	[property: JsonPropertyName("revenue")] decimal Revenue,
	[property: JsonPropertyName("expenses")] decimal Expenses,
	[property: JsonPropertyName("profit")] decimal Profit,
	[property: JsonPropertyName("distanceKm")] decimal DistanceKm,
	[property: JsonPropertyName("jobs")] int Jobs) {
	/// <summary>
	/// Same rule as the job record, but with its own literals, so changing one record's colours
	/// leaves the other's as they are.
	/// </summary>
	public string ProfitColor => Profit >= 0 ? "#42D77D" : "#EF6672";
}

public sealed record ControllingRecurringCosts(
	[property: JsonPropertyName("total")] decimal Total,
	[property: JsonPropertyName("appliedMonth")] string? AppliedMonth);

public sealed record ControllingMaintenancePolicy(
	[property: JsonPropertyName("autoBlockEnabled")] bool AutoBlockEnabled,
	[property: JsonPropertyName("blockedNow")] int BlockedNow);
