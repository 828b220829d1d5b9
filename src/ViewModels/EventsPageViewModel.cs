using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class EventsPageViewModel(DesktopApiClient api, CompanyContext companyContext) : PageViewModel("Konvois", "Konvois der Firma und Teilnahme")
{
    public override Task RefreshAsync() => Task.CompletedTask;
}
