using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class StatisticsPageViewModel(DesktopApiClient api, CompanyContext companyContext) : PageViewModel("Statistiken", "Ranglisten, Challenge und Top-Transporte")
{
    public override Task RefreshAsync() => Task.CompletedTask;
}
