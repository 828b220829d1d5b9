/*
 * Tests that the controlling and personnel report services write a CSV file and a PDF file from
 * fully built overview records. The CSV rows checked here use semicolons as separators and commas
 * as decimal marks. The PDF is only checked for its header. Each test deletes both returned paths
 * in finally, so the files are removed even when an assertion fails.
 */
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.Tests;

public sealed class ReportTests
{
    [Fact]
    public async Task ControllingReportIsWrittenAsCsvAndPdf()
    {
        // One goal record is reused for all three goal slots of ControllingGoals.
        var goal = new ControllingGoal(8000m, 10000m, 80m, false, false);
        var overview = new ControllingOverview(
            new ControllingPeriod("2099-01", "Januar 2099"), "EUR", true,
            new ControllingConfig(1.6m, 10000m, 6000m, 4000m, 1000m, 200m, 300m, 100m, 50m, true),
            new ControllingSummary(8000m, 5000m, 3000m, 2, 1500m, 3.33m, 2m, 450m, 720m, 55.5m),
            new ControllingGoals(goal, goal, goal),
            [new ControllingAlert("WARNING", "Budget", "Kosten; über Plan")],
            [new ControllingDriverItem("d1", "Max Fahrer", 2, 1500m, 450m, 8000m, 5000m, 3000m, 3.33m, 2m)],
            [new ControllingVehicleItem("v1", "LKW-01", "Actros", "AVAILABLE", 2, 1500m, 72000, 8000m, 5000m, true, 3000m, 3.33m, 40m)],
            [new ControllingJobItem("j1", "Berlin – Hamburg", "Stahl", "Max Fahrer", "LKW-01", null, 290m, 90m, 1600m, 900m, 700m, 3.1m)],
            [new ControllingTrendItem("2098-12", "Dezember 2098", 7000m, 4000m, 3000m, 1400m, 3)],
            new ControllingRecurringCosts(1650m, "2099-01"),
            new ControllingMaintenancePolicy(true, 0));
        var reports = new ControllingReportService();

        var csv = await reports.ExportCsvAsync(overview);
        var pdf = await reports.ExportPdfAsync(overview);

        try
        {
            var lines = await File.ReadAllLinesAsync(csv);
            // Profit 3000m is printed with two decimals and a comma decimal mark.
            Assert.Contains("Gewinn;3000,00", lines);
            // The alert text contains the separator character, so that field is quoted while the
            // others stay bare.
            Assert.Contains("WARNING;Budget;\"Kosten; über Plan\"", lines);
            // Money columns print with two decimals, while counts, kilometres and the last value
            // print without any.
            Assert.Contains("LKW-01;Actros;Wartung fällig;2;1500;20;8000,00;5000,00;3000,00;3,33;40", lines);
            // Only the "%PDF" header is checked, which shows a PDF was written without parsing it.
            Assert.StartsWith("%PDF", File.ReadAllText(pdf));
        }
        finally { File.Delete(csv); File.Delete(pdf); }
    }

    [Fact]
    public async Task PayslipIsWrittenAsCsvAndPdf()
    {
        // PayrollItem takes many positional decimals. The CSV lines asserted below pick out the
        // per-km amount 1700.25 and the net amount 1740.25.
        var item = new PayrollItem("p1", "m1", "Max Fahrer", "PER_KM", 12, 1, 3400.5m, 0m, 0m, 1700.25m, 50m, 25m, 0m, 10m, 20m, 5m,
            1775.25m, 35m, 1740.25m, 95m, 80m, 88m, new PayrollBreakdown(10, 11, 0, 31.2m, 30m));
        var run = new PayrollRun("r1", "2099-01", "APPROVED", "EUR", 1775.25m, 75m, 35m, 1740.25m, null, null, "Chefin", "Chefin", "", [item]);
        var overview = new PersonnelOverview(new PersonnelPeriod("2099-01", "Januar 2099"), "EUR", true, true, true, "m1", null!, run, [], []);
        var reports = new PersonnelReportService();

        var csv = await reports.ExportCsvAsync(overview, item);
        var pdf = await reports.ExportPdfAsync(overview, item);

        try
        {
            var lines = await File.ReadAllLinesAsync(csv);
            // The first line is a title built from the member's display name and the period label.
            Assert.Equal("Fahrerabrechnung Max Fahrer · Januar 2099", lines[0]);
            // The run status APPROVED is shown as the label "Freigegeben".
            Assert.Contains("Status;Freigegeben", lines);
            Assert.Contains("Kilometervergütung;1700,25", lines);
            Assert.Contains("Netto;1740,25", lines);
            Assert.StartsWith("%PDF", File.ReadAllText(pdf));
        }
        finally { File.Delete(csv); File.Delete(pdf); }
    }
}
