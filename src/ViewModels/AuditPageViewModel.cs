/*
 * On each refresh, loads the vehicle-limit statuses of the selected company into a single
 * collection. If no company is selected, the collection is simply emptied.
 */
using System.Collections.ObjectModel;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

/// <summary>
/// Read-only plausibility view: each driver's allowed vehicle limits next to the first (initial)
/// and the latest (observed) limits the telemetry reported.
/// </summary>
public sealed class AuditPageViewModel : PageViewModel
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _companyContext;

    public ObservableCollection<VehicleLimitStatusDto> VehicleLimits { get; } = [];

    public AuditPageViewModel(DesktopApiClient api, CompanyContext companyContext) : base("Revision", "Fahrzeuglimits der Fahrer prüfen")
    {
        _api = api;
        _companyContext = companyContext;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
    }

    public AsyncRelayCommand RefreshCommand { get; }

    public override Task RefreshAsync() => RunAsync(async () =>
    {
        var company = _companyContext.Selected;
        if (company is null)
        {
            VehicleLimits.Clear();
            return;
        }

        var limits = await _api.GetAsync<IReadOnlyList<VehicleLimitStatusDto>>($"audit/vehicle-limits?companyId={Uri.EscapeDataString(company.Id)}");
        // The old rows are cleared only after the request returns. They stay visible while the
        // request is loading, and they stay unchanged if it throws.
        VehicleLimits.Clear();
        foreach (var item in limits) VehicleLimits.Add(item);
    });
}
