using Pelretia.Telemetry.Models;

namespace Pelretia.Telemetry.Services;

public sealed class PersonnelReportService
{
    public Task<string> ExportCsvAsync(PersonnelOverview overview, PayrollItem item) => throw new NotImplementedException();

    public Task<string> ExportPdfAsync(PersonnelOverview overview, PayrollItem item) => throw new NotImplementedException();
}
