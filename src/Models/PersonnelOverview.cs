/*
 * Holds one personnel view for a period: currency, the caller's permission flags and own member
 * id, plus plan, ranking and absence lists and a payroll run, all bound to JSON keys through the
 * serializer's property-name attributes.
 */
namespace Pelretia.Telemetry.Models;

using System.Text.Json.Serialization;

public sealed record PersonnelOverview(
    [property: JsonPropertyName("period")] PersonnelPeriod Period,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("canViewAll")] bool CanViewAll,
    [property: JsonPropertyName("canManage")] bool CanManage,
    [property: JsonPropertyName("canApprove")] bool CanApprove,
    [property: JsonPropertyName("ownMemberId")] string OwnMemberId,
    [property: JsonPropertyName("plans")] IReadOnlyList<DriverCompensationPlanItem> Plans,
    [property: JsonPropertyName("run")] PayrollRun Run,
    [property: JsonPropertyName("ranking")] IReadOnlyList<PayrollRankingItem> Ranking,
    [property: JsonPropertyName("absences")] IReadOnlyList<DriverAbsenceItem> Absences);

public sealed record PersonnelMonthOption(
    string Value,
    string Label)
{
    /// <summary>
    /// Returning Label means any list or combo box that shows items through ToString displays the
    /// label, while Value stays available as the item's key.
    /// </summary>
    public override string ToString() => Label;
}
