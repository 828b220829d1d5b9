using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class ApplicationsPageViewModel(DesktopApiClient api, CompanyContext companyContext) : PageViewModel("Bewerbungen", "Eingegangene Bewerbungen prüfen")
{
    public override Task RefreshAsync() => Task.CompletedTask;
}
