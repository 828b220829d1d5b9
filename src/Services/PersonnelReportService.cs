/*
 * Turns one payroll line of a PersonnelOverview into a driver payslip. Both exports share the same
 * file name, title and three tables, so CSV and PDF hold the same content. The run's approval and
 * posting details come from the overview, the figures from the PayrollItem.
 */
using Pelretia.Telemetry.Models;
using static Pelretia.Telemetry.Services.ReportFile;

namespace Pelretia.Telemetry.Services;

/// <summary>
/// Writes one driver's payslip for the overview's month as CSV or PDF and returns the saved file's
/// path.
/// </summary>
public sealed class PersonnelReportService
{
    public Task<string> ExportCsvAsync(PersonnelOverview overview, PayrollItem item) =>
        WriteCsvAsync(FileName(overview, item), Title(overview, item), Tables(overview, item));

    public Task<string> ExportPdfAsync(PersonnelOverview overview, PayrollItem item) =>
        WritePdfAsync(FileName(overview, item), Title(overview, item), Tables(overview, item));

    /// <summary>
    /// The driver's display name goes into the file name as is, after the period key.
    /// </summary>
    private static string FileName(PersonnelOverview overview, PayrollItem item) =>
        $"Fahrerabrechnung-{overview.Period.Key}-{item.DisplayName}";

    private static string Title(PersonnelOverview overview, PayrollItem item) =>
        $"Fahrerabrechnung {item.DisplayName} · {overview.Period.Label}";

    private static IReadOnlyList<ReportTable> Tables(PersonnelOverview overview, PayrollItem item)
    {
        // Run supplies the status and approval fields; for the model below, a null Plans list is
        // tolerated by ?. and the first plan with a matching MemberId wins.
        var run = overview.Run;
        // The plan carries the readable name of the compensation model; without one the code is shown.
        var model = overview.Plans?.FirstOrDefault(plan => plan.MemberId == item.MemberId)?.ModelLabel ?? item.CompensationModel;
        // Three tables: payslip details, performance and pay. A null ApprovedBy or PostedBy
        // becomes an empty cell. Brutto, Abzüge and Netto are read from the item rather than
        // summed from the rows above, so adding or removing a pay row here does not change the
        // totals shown.
        return
        [
            new("Abrechnung", ["Angabe", "Wert"],
            [
                ["Fahrer", item.DisplayName],
                ["Zeitraum", overview.Period.Label],
                ["Vergütungsmodell", model],
                ["Status", run.StatusLabel],
                ["Freigegeben", Date(run.ApprovedAt)],
                ["Freigegeben von", run.ApprovedBy ?? ""],
                ["Gebucht", Date(run.PostedAt)],
                ["Gebucht von", run.PostedBy ?? ""],
                ["Währung", overview.Currency]
            ]),
            new("Leistung", ["Angabe", "Wert"],
            [
                ["Abgeschlossene Aufträge", item.CompletedJobs.ToString()],
                ["Abgelehnte Aufträge", item.RejectedJobs.ToString()],
                ["Strecke (km)", Number(item.DistanceKm)],
                ["Schadenfreie Aufträge", item.Breakdown.DamageFreeJobs.ToString()],
                ["Pünktliche Aufträge", item.Breakdown.OnTimeJobs.ToString()],
                ["Sparsame Aufträge", item.Breakdown.EconomicJobs.ToString()],
                ["Ø Verbrauch (l/100 km)", Number(item.Breakdown.AverageConsumption)],
                ["Sparschwelle (l/100 km)", Number(item.Breakdown.EconomyThresholdLPer100Km)],
                ["Sicherheit", Number(item.SafetyScore)],
                ["Wirtschaftlichkeit", Number(item.EconomyScore)],
                ["Leistung", Number(item.PerformanceScore)]
            ]),
            new("Vergütung", ["Position", "Betrag"],
            [
                ["Fixbetrag", Amount(item.FixedAmount)],
                ["Auftragsvergütung", Amount(item.JobAmount)],
                ["Kilometervergütung", Amount(item.KilometerAmount)],
                ["Bonus schadenfrei", Amount(item.DamageFreeBonusAmount)],
                ["Bonus pünktlich", Amount(item.OnTimeBonusAmount)],
                ["Bonus sparsam", Amount(item.EconomyBonusAmount)],
                ["Abzug Strafen", Amount(item.FineDeductionAmount)],
                ["Abzug Schäden", Amount(item.DamageDeductionAmount)],
                ["Abzug abgelehnte Aufträge", Amount(item.RejectedDeductionAmount)],
                ["Brutto", Amount(item.GrossAmount)],
                ["Abzüge", Amount(item.DeductionAmount)],
                ["Netto", Amount(item.NetAmount)]
            ])
        ];
    }
}
