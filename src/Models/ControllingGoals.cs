/*
 * Defines two JSON-bound records: one groups three ControllingGoal values for revenue, expenses
 * and profit, and one describes an alert whose colour and icon follow from its severity string.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record ControllingGoals(
    [property: JsonPropertyName("revenue")] ControllingGoal Revenue,
    [property: JsonPropertyName("expenses")] ControllingGoal Expenses,
    [property: JsonPropertyName("profit")] ControllingGoal Profit);

public sealed record ControllingAlert(
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("message")] string Message)
{
    /// <summary>
    /// Severity is matched exactly and case-sensitively, so "critical", an unknown value or null
    /// falls to the default branch.
    /// </summary>
    public string Color => Severity switch
    {
        "CRITICAL" => "#EF6672",
        "WARNING" => "#F3B83F",
        _ => "#5FB8F5"
    };

    /// <summary>
    /// Picks one of three character codes using the same severity rules as Color.
    /// </summary>
    public string Icon => Severity switch
    {
        "CRITICAL" => "\uEA39",
        "WARNING" => "\uE7BA",
        _ => "\uE946"
    };
}
