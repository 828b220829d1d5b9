using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class FleetPageViewModel(DesktopApiClient api, CompanyContext companyContext, AppSettingsStore settings, ScsGarageSyncService garageSync) : PageViewModel("Fuhrpark", "Fahrzeuge, Auflieger und Garagenabgleich")
{
    public override Task RefreshAsync() => Task.CompletedTask;
}
