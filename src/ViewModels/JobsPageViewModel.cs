using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class JobsPageViewModel(DesktopApiClient api, CompanyContext companyContext) : PageViewModel("Fahrten", "Aufgezeichnete Fahrten und Live-Karte der Firma")
{
    public override Task RefreshAsync() => Task.CompletedTask;

    public Task OpenJobAsync(string jobId) => Task.CompletedTask;
}
