using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class MembersPageViewModel(DesktopApiClient api, CompanyContext companyContext) : PageViewModel("Fahrer", "Mitglieder, Rollen und Status der Firma")
{
    public override Task RefreshAsync() => Task.CompletedTask;
}
