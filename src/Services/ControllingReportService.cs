using Pelretia.Telemetry.Models;

namespace Pelretia.Telemetry.Services;

public sealed class ControllingReportService
{
    public Task<string> ExportCsvAsync(ControllingOverview overview) => throw new NotImplementedException();

    public Task<string> ExportPdfAsync(ControllingOverview overview) => throw new NotImplementedException();
}
