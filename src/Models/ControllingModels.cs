/*
 * Immutable records carry controlling data as JSON, with every property bound to a fixed camelCase
 * name so renaming a C# property leaves the wire format unchanged. The configuration holds a fuel
 * price, monthly targets, a budget, fixed monthly cost lines and a maintenance flag. The period
 * pairs a key with a label, the summary collects totals and per-kilometre figures, and the goal
 * compares a current value with a target.
 */
using System;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record ControllingConfig(
    [property: JsonPropertyName("fuelPricePerLiter")] decimal FuelPricePerLiter,
    [property: JsonPropertyName("monthlyRevenueTarget")] decimal MonthlyRevenueTarget,
    [property: JsonPropertyName("monthlyExpenseBudget")] decimal MonthlyExpenseBudget,
    [property: JsonPropertyName("monthlyProfitTarget")] decimal MonthlyProfitTarget,
    [property: JsonPropertyName("monthlyPayroll")] decimal MonthlyPayroll,
    [property: JsonPropertyName("monthlyInsurance")] decimal MonthlyInsurance,
    [property: JsonPropertyName("monthlyLeasing")] decimal MonthlyLeasing,
    [property: JsonPropertyName("monthlyTaxes")] decimal MonthlyTaxes,
    [property: JsonPropertyName("monthlyOtherCosts")] decimal MonthlyOtherCosts,
    [property: JsonPropertyName("maintenanceAutoBlock")] bool MaintenanceAutoBlock
);

public sealed record ControllingPeriod(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("label")] string Label
);

public sealed record ControllingSummary(
    [property: JsonPropertyName("revenue")] decimal Revenue,
    [property: JsonPropertyName("expenses")] decimal Expenses,
    [property: JsonPropertyName("profit")] decimal Profit,
    [property: JsonPropertyName("completedJobs")] int CompletedJobs,
    [property: JsonPropertyName("distanceKm")] decimal DistanceKm,
    [property: JsonPropertyName("costPerKm")] decimal CostPerKm,
    [property: JsonPropertyName("profitPerKm")] decimal ProfitPerKm,
    [property: JsonPropertyName("fuelLiters")] decimal FuelLiters,
    [property: JsonPropertyName("fuelCost")] decimal FuelCost,
    [property: JsonPropertyName("averageFleetUtilizationPercent")] decimal AverageFleetUtilizationPercent
);

public sealed record ControllingGoal(
    [property: JsonPropertyName("current")] decimal Current,
    [property: JsonPropertyName("target")] decimal Target,
    [property: JsonPropertyName("progressPercent")] decimal ProgressPercent,
    [property: JsonPropertyName("reached")] bool Reached,
    [property: JsonPropertyName("exceeded")] bool Exceeded
)
{
    /// <summary>
    /// Caps only the displayed value at 100, so a ProgressPercent of 130 displays as 100 while the
    /// record still holds 130; lower values, including negatives, pass through unchanged.
    /// </summary>
    public decimal DisplayProgress => Math.Min(100m, ProgressPercent);
    /// <summary>
    /// Exceeded is tested before Reached, so a goal with both flags set returns "#EF6672";
    /// "#F3B83F" comes back only when neither flag is set.
    /// </summary>
    public string StatusColor => Exceeded ? "#EF6672" : Reached ? "#42D77D" : "#F3B83F";
}
