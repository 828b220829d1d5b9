using System;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// JSON names are fixed by attribute, so the C# parameters can be renamed without changing the wire
/// format. EndedAt may be null.
/// </summary>
public sealed record ControllingJobItem(
	[property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
	[property: System.Text.Json.Serialization.JsonPropertyName("route")] string Route,
	[property: System.Text.Json.Serialization.JsonPropertyName("cargoName")] string CargoName,
	[property: System.Text.Json.Serialization.JsonPropertyName("driver")] string Driver,
	[property: System.Text.Json.Serialization.JsonPropertyName("vehicle")] string Vehicle,
	[property: System.Text.Json.Serialization.JsonPropertyName("endedAt")] DateTimeOffset? EndedAt,
	[property: System.Text.Json.Serialization.JsonPropertyName("distanceKm")] decimal DistanceKm,
	[property: System.Text.Json.Serialization.JsonPropertyName("fuelLiters")] decimal FuelLiters,
	[property: System.Text.Json.Serialization.JsonPropertyName("revenue")] decimal Revenue,
	[property: System.Text.Json.Serialization.JsonPropertyName("expenses")] decimal Expenses,
	[property: System.Text.Json.Serialization.JsonPropertyName("profit")] decimal Profit,
	[property: System.Text.Json.Serialization.JsonPropertyName("costPerKm")] decimal CostPerKm) {
	/// <summary>
	/// Zero profit counts as green, so only a loss turns red. A public getter with no
	/// JsonPropertyName is also written when serializing, under a name set by the serializer's
	/// naming policy.
	/// </summary>
	public string ProfitColor => this.Profit >= decimal.Zero ? "#42D77D" : "#EF6672";
}

public sealed record ControllingTrendItem(
	[property: System.Text.Json.Serialization.JsonPropertyName("key")] string Key,
	[property: System.Text.Json.Serialization.JsonPropertyName("label")] string Label,
	[property: System.Text.Json.Serialization.JsonPropertyName("revenue")] decimal Revenue,
	[property: System.Text.Json.Serialization.JsonPropertyName("expenses")] decimal Expenses,
	[property: System.Text.Json.Serialization.JsonPropertyName("profit")] decimal Profit,
	[property: System.Text.Json.Serialization.JsonPropertyName("distanceKm")] decimal DistanceKm,
	[property: System.Text.Json.Serialization.JsonPropertyName("jobs")] int Jobs) {
	/// <summary>
	/// Same threshold and colours as the job record; change both together.
	/// </summary>
	public string ProfitColor => this.Profit >= decimal.Zero ? "#42D77D" : "#EF6672";
}

/// <summary>
/// AppliedMonth is nullable, so readers must handle a total with no month.
/// </summary>
public sealed record ControllingRecurringCosts(
	[property: System.Text.Json.Serialization.JsonPropertyName("total")] decimal Total,
	[property: System.Text.Json.Serialization.JsonPropertyName("appliedMonth")] string? AppliedMonth);

public sealed record ControllingMaintenancePolicy(
	[property: System.Text.Json.Serialization.JsonPropertyName("autoBlockEnabled")] bool AutoBlockEnabled,
	[property: System.Text.Json.Serialization.JsonPropertyName("blockedNow")] int BlockedNow);
