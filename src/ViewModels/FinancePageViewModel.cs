using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class FinancePageViewModel(DesktopApiClient api, CompanyContext companyContext) : PageViewModel("Finanzen", "Kontostand, Buchungen und Kategorien")
{
    public override Task RefreshAsync() => Task.CompletedTask;
}
