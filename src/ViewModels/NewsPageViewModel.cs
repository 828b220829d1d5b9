using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class NewsPageViewModel(DesktopApiClient api, CompanyContext companyContext) : PageViewModel("Firmennews", "Neuigkeiten der Firma")
{
    public override Task RefreshAsync() => Task.CompletedTask;
}
