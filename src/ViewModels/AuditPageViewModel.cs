using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class AuditPageViewModel(DesktopApiClient api, CompanyContext companyContext) : PageViewModel("Revision", "Fahrzeuglimits der Fahrer prüfen")
{
    public override Task RefreshAsync() => Task.CompletedTask;
}
