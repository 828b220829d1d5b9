/*
 * Turns one loaded ControllingOverview into a report: the same title, base file name and list of
 * tables feed both the CSV and the PDF writer of ReportFile, so the two formats carry identical
 * content. Nothing is fetched here; beyond table layout, a unit conversion and goal wording, every
 * figure comes from the overview as loaded.
 */
using Pelretia.Telemetry.Models;
using static Pelretia.Telemetry.Services.ReportFile;

namespace Pelretia.Telemetry.Services;

/// <summary>
/// Writes the month's controlling report from the loaded overview as CSV or PDF and returns the
/// saved file's path.
/// </summary>
public sealed class ControllingReportService
{
    public Task<string> ExportCsvAsync(ControllingOverview overview) =>
        WriteCsvAsync(FileName(overview), Title(overview), Tables(overview));

    public Task<string> ExportPdfAsync(ControllingOverview overview) =>
        WritePdfAsync(FileName(overview), Title(overview), Tables(overview));

    /// <summary>
    /// Built from the period key, while the title uses the period's readable label.
    /// </summary>
    private static string FileName(ControllingOverview overview) => $"Controlling-{overview.Period.Key}";

    /// <summary>
    /// The currency is named once in the title for all amount columns.
    /// </summary>
    private static string Title(ControllingOverview overview) =>
        $"Controlling-Bericht {overview.Period.Label} · Beträge in {overview.Currency}";

    /// <summary>
    /// Shared by both exports, so any table added here appears in CSV and PDF alike.
    /// </summary>
    private static IReadOnlyList<ReportTable> Tables(ControllingOverview overview)
    {
        var summary = overview.Summary;
        // Planned monthly values that feed the last table.
        var config = overview.Config;
        // The status text checks Exceeded before Reached, so a goal flagged both exceeded and
        // reached reads überschritten; with both flags false it reads offen.
        string[] Goal(string name, ControllingGoal goal) =>
        [
            name, Amount(goal.Current), Amount(goal.Target), Number(goal.ProgressPercent),
            goal.Exceeded ? "überschritten" : goal.Reached ? "erreicht" : "offen"
        ];
        // Eight tables in a fixed order: overview, goals, alerts, drivers, vehicles, jobs, monthly
        // trend and planned values. Every row array must list its cells in the same order and
        // number as its table's header array, so a new column needs both changed together.
        // List-based tables get one row per element and no rows for an empty list. Vehicle
        // operating time is converted from seconds to hours by decimal division, for example 5400
        // s becomes 1.5 h, and a null AppliedMonth becomes an empty cell.
        return
        [
            new("Übersicht", ["Kennzahl", "Wert"],
            [
                ["Umsatz", Amount(summary.Revenue)],
                ["Kosten", Amount(summary.Expenses)],
                ["Gewinn", Amount(summary.Profit)],
                ["Abgeschlossene Aufträge", summary.CompletedJobs.ToString()],
                ["Strecke (km)", Number(summary.DistanceKm)],
                ["Kosten je km", Amount(summary.CostPerKm)],
                ["Gewinn je km", Amount(summary.ProfitPerKm)],
                ["Kraftstoff (l)", Number(summary.FuelLiters)],
                ["Kraftstoffkosten", Amount(summary.FuelCost)],
                ["Ø Flottenauslastung (%)", Number(summary.AverageFleetUtilizationPercent)],
                ["Wiederkehrende Kosten", Amount(overview.RecurringCosts.Total)],
                ["Wiederkehrende Kosten gebucht für", overview.RecurringCosts.AppliedMonth ?? ""],
                ["Wartungssperre", overview.MaintenancePolicy.AutoBlockEnabled ? "aktiv" : "aus"],
                ["Gesperrte Fahrzeuge", overview.MaintenancePolicy.BlockedNow.ToString()]
            ]),
            new("Ziele", ["Ziel", "Ist", "Soll", "Fortschritt (%)", "Stand"],
            [
                Goal("Umsatz", overview.Goals.Revenue),
                Goal("Kosten", overview.Goals.Expenses),
                Goal("Gewinn", overview.Goals.Profit)
            ]),
            new("Hinweise", ["Stufe", "Titel", "Meldung"],
                [.. overview.Alerts.Select(alert => new[] { alert.Severity, alert.Title, alert.Message })]),
            new("Fahrer", ["Fahrer", "Aufträge", "Strecke (km)", "Kraftstoff (l)", "Umsatz", "Kosten", "Gewinn", "Kosten je km", "Gewinn je km"],
                [.. overview.Drivers.Select(driver => new[]
                {
                    driver.DisplayName, driver.Jobs.ToString(), Number(driver.DistanceKm), Number(driver.FuelLiters),
                    Amount(driver.Revenue), Amount(driver.Expenses), Amount(driver.Profit), Amount(driver.CostPerKm),
                    Amount(driver.ProfitPerKm)
                })]),
            new("Fahrzeuge", ["Nummer", "Fahrzeug", "Status", "Aufträge", "Strecke (km)", "Einsatzzeit (h)", "Umsatz", "Kosten", "Gewinn", "Kosten je km", "Auslastung (%)"],
                [.. overview.Vehicles.Select(vehicle => new[]
                {
                    vehicle.InternalNumber, vehicle.Name, vehicle.AttentionText, vehicle.Jobs.ToString(),
                    Number(vehicle.DistanceKm), Number(vehicle.DurationSeconds / 3600m), Amount(vehicle.Revenue),
                    Amount(vehicle.Expenses), Amount(vehicle.Profit), Amount(vehicle.CostPerKm),
                    Number(vehicle.UtilizationPercent)
                })]),
            new("Aufträge", ["Beendet", "Route", "Fracht", "Fahrer", "Fahrzeug", "Strecke (km)", "Kraftstoff (l)", "Umsatz", "Kosten", "Gewinn", "Kosten je km"],
                [.. overview.Jobs.Select(job => new[]
                {
                    Date(job.EndedAt), job.Route, job.CargoName, job.Driver, job.Vehicle, Number(job.DistanceKm),
                    Number(job.FuelLiters), Amount(job.Revenue), Amount(job.Expenses), Amount(job.Profit),
                    Amount(job.CostPerKm)
                })]),
            new("Verlauf", ["Monat", "Umsatz", "Kosten", "Gewinn", "Strecke (km)", "Aufträge"],
                [.. overview.Trends.Select(trend => new[]
                {
                    trend.Label, Amount(trend.Revenue), Amount(trend.Expenses), Amount(trend.Profit),
                    Number(trend.DistanceKm), trend.Jobs.ToString()
                })]),
            new("Planwerte", ["Posten", "Wert"],
            [
                ["Dieselpreis je Liter", Amount(config.FuelPricePerLiter)],
                ["Umsatzziel", Amount(config.MonthlyRevenueTarget)],
                ["Kostenbudget", Amount(config.MonthlyExpenseBudget)],
                ["Gewinnziel", Amount(config.MonthlyProfitTarget)],
                ["Personal", Amount(config.MonthlyPayroll)],
                ["Versicherung", Amount(config.MonthlyInsurance)],
                ["Leasing", Amount(config.MonthlyLeasing)],
                ["Steuern", Amount(config.MonthlyTaxes)],
                ["Sonstige Kosten", Amount(config.MonthlyOtherCosts)]
            ])
        ];
    }
}
