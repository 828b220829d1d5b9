using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class CareerPageViewModel(DesktopApiClient api, CompanyContext companyContext) : PageViewModel("Karriere", "Stufe, Erfolge und Bestenliste")
{
    public override Task RefreshAsync() => Task.CompletedTask;
}
