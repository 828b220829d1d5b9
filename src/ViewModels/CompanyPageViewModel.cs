using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class CompanyPageViewModel(DesktopApiClient api, CompanyContext companyContext, Func<Task> reloadCompanies) : PageViewModel("Firma", "Firmendaten anlegen und bearbeiten")
{
    public override Task RefreshAsync() => Task.CompletedTask;
}
