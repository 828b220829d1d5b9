/*
 * Lists a company's applications in pages of 30 and lets the user accept or reject the selected
 * one. LoadAsync clears the list and the selection and fetches the current Page. It then
 * re-selects the previous item by id, or the first item if that one is gone. The Selected setter
 * re-evaluates the accept and reject commands. After TotalPages arrives, LoadAsync re-evaluates
 * the paging commands, and each decision posts its verb and reloads the same page.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class ApplicationsPageViewModel : PageViewModel
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _company;
    private ApplicationListItem? _selected;
    private string? _successMessage;
    /// <summary>
    /// Page is 1-based. TotalPages stays 0 until the first load, so NextPageCommand stays disabled
    /// until then.
    /// </summary>
    private int _page = 1;
    private int _totalPages;
    private string _pageInfo = "Seite 1";

    public ObservableCollection<ApplicationListItem> Applications { get; } = [];

    public ApplicationsPageViewModel(DesktopApiClient api, CompanyContext companyContext) : base("Bewerbungen", "Eingegangene Bewerbungen prüfen")
    {
        _api = api;
        _company = companyContext;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // Only a submitted application still waits for a decision.
        AcceptCommand = new AsyncRelayCommand(() => DecideAsync("accept"), () => Selected?.Status == "SUBMITTED");
        RejectCommand = new AsyncRelayCommand(() => DecideAsync("reject"), () => Selected?.Status == "SUBMITTED");
        // Page is changed before the refresh runs, so LoadAsync requests the new page number.
        PreviousPageCommand = new AsyncRelayCommand(() => { Page = Math.Max(1, Page - 1); return RefreshAsync(); }, () => Page > 1);
        NextPageCommand = new AsyncRelayCommand(() => { Page = Math.Min(TotalPages, Page + 1); return RefreshAsync(); }, () => Page < TotalPages);
    }

    public ApplicationListItem? Selected
    {
        get => _selected;
        set
        {
            if (!SetProperty(ref _selected, value)) return;
            AcceptCommand.RaiseCanExecuteChanged();
            RejectCommand.RaiseCanExecuteChanged();
        }
    }

    public string? SuccessMessage { get => _successMessage; private set => SetProperty(ref _successMessage, value); }
    public int Page { get => _page; private set => SetProperty(ref _page, value); }
    public int TotalPages { get => _totalPages; private set => SetProperty(ref _totalPages, value); }
    public string PageInfo { get => _pageInfo; private set => SetProperty(ref _pageInfo, value); }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand AcceptCommand { get; }
    public AsyncRelayCommand RejectCommand { get; }
    public AsyncRelayCommand PreviousPageCommand { get; }
    public AsyncRelayCommand NextPageCommand { get; }

    public override Task RefreshAsync() => RunAsync(LoadAsync);

    private async Task LoadAsync()
    {
        var company = _company.Selected;
        // The id is captured first, because clearing the list and setting Selected to null loses
        // the current selection.
        var selectedId = Selected?.Id;
        Applications.Clear();
        Selected = null;
        if (company is null) return;

        var result = await _api.GetAsync<PagedResult<ApplicationListItem>>($"applications/paged?companyId={Uri.EscapeDataString(company.Id)}&page={Page}&pageSize=30");
        foreach (var application in result.Items) Applications.Add(application);
        TotalPages = result.TotalPages;
        // Math.Max keeps an empty result from reading "von 0"; zero pages show as "Seite 1 von 1".
        PageInfo = $"Seite {result.Page} von {Math.Max(1, result.TotalPages)} · {result.Total:N0} Bewerbungen";
        // Example: if the previously selected application is still on this page it stays selected;
        // if not, the first row is chosen, and an empty page leaves nothing selected.
        Selected = Applications.FirstOrDefault(application => application.Id == selectedId) ?? Applications.FirstOrDefault();
        PreviousPageCommand.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
    }

    private Task DecideAsync(string verb) => RunAsync(async () =>
    {
        if (Selected is null) return;
        await _api.PostAsync<JsonElement>($"applications/{Uri.EscapeDataString(Selected.Id)}/{verb}", new { });
        // The reload picks up the new status; a decided application is no longer SUBMITTED, so
        // both decision commands become disabled for it.
        SuccessMessage = verb == "accept" ? "Bewerbung wurde angenommen." : "Bewerbung wurde abgelehnt.";
        await LoadAsync();
    });
}
