/*
 * Lists the members of the company picked in the shared context, fetched by company id through
 * RunAsync; with no company picked the list is just emptied.
 */
using System.Collections.ObjectModel;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class MembersPageViewModel : PageViewModel
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _company;

    public ObservableCollection<CompanyMember> Members { get; } = [];

    public MembersPageViewModel(DesktopApiClient api, CompanyContext companyContext) : base("Fahrer", "Mitglieder, Rollen und Status der Firma")
    {
        _api = api;
        _company = companyContext;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
    }

    public AsyncRelayCommand RefreshCommand { get; }

    public override Task RefreshAsync() => RunAsync(async () =>
    {
        var company = _company.Selected;
        if (company is null)
        {
            Members.Clear();
            return;
        }

        var members = await _api.GetAsync<IReadOnlyList<CompanyMember>>($"companies/{Uri.EscapeDataString(company.Id)}/members");
        // The list is cleared only after the request returns, so a failed request keeps the
        // previous members on screen.
        Members.Clear();
        foreach (var member in members) Members.Add(member);
    });
}
