/*
 * Edits the selected company's details and creates new companies. LoadAsync copies the fields from
 * CompanyContext.Selected. It then checks the member list for whether the signed-in user holds
 * OWNER or MANAGEMENT, and that answer enables Save. Save and Create send their changes, then call
 * the reload delegate to refresh the shell's company list. They finish by reloading this page, so
 * the edit fields show what the shell now holds.
 */
using System.Text.Json;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class CompanyPageViewModel : PageViewModel
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _company;
    /// <summary>
    /// Supplied by the owner and awaited after every successful write, before this page reloads
    /// itself.
    /// </summary>
    private readonly Func<Task> _reloadCompanies;
    private bool _canManage;
    private string? _successMessage;
    private string _name = string.Empty;
    private string _tag = string.Empty;
    private string _logoUrl = string.Empty;
    private string _accentColor = string.Empty;
    private string _truckersMpVtcId = string.Empty;
    private string _newCompanyName = string.Empty;
    private string _newCompanyTag = string.Empty;

    public CompanyPageViewModel(DesktopApiClient api, CompanyContext companyContext, Func<Task> reloadCompanies) : base("Firma", "Firmendaten anlegen und bearbeiten")
    {
        _api = api;
        _company = companyContext;
        _reloadCompanies = reloadCompanies;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanManage);
        CreateCommand = new AsyncRelayCommand(CreateAsync);
    }

    public CompanySummary? SelectedCompany => _company.Selected;
    /// <summary>
    /// The save command's can-execute is re-raised only when the value actually changes.
    /// </summary>
    public bool CanManage { get => _canManage; private set { if (SetProperty(ref _canManage, value)) SaveCommand.RaiseCanExecuteChanged(); } }
    public string? SuccessMessage { get => _successMessage; private set => SetProperty(ref _successMessage, value); }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string Tag { get => _tag; set => SetProperty(ref _tag, value); }
    public string LogoUrl { get => _logoUrl; set => SetProperty(ref _logoUrl, value); }
    public string AccentColor { get => _accentColor; set => SetProperty(ref _accentColor, value); }
    public string TruckersMpVtcId { get => _truckersMpVtcId; set => SetProperty(ref _truckersMpVtcId, value); }
    public string NewCompanyName { get => _newCompanyName; set => SetProperty(ref _newCompanyName, value); }
    public string NewCompanyTag { get => _newCompanyTag; set => SetProperty(ref _newCompanyTag, value); }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand CreateCommand { get; }

    public override Task RefreshAsync() => RunAsync(LoadAsync);

    /// <summary>
    /// The company itself comes from the shell's company list; the membership list only tells
    /// whether the signed-in user may edit it.
    /// </summary>
    private async Task LoadAsync()
    {
        // SelectedCompany has no backing field and reads straight from the context, so its change
        // has to be announced by hand on each load.
        OnPropertyChanged(nameof(SelectedCompany));
        var company = _company.Selected;
        Name = company?.Name ?? string.Empty;
        Tag = company?.Tag ?? string.Empty;
        LogoUrl = company?.LogoUrl ?? string.Empty;
        AccentColor = company?.AccentColor ?? string.Empty;
        TruckersMpVtcId = company?.TruckersMpVtcId ?? string.Empty;
        // The edit fields have already been emptied above, so a missing company leaves a blank
        // form that cannot be saved.
        if (company is null)
        {
            CanManage = false;
            return;
        }

        var members = await _api.GetAsync<IReadOnlyList<CompanyMember>>($"companies/{Uri.EscapeDataString(company.Id)}/members");
        // Example: a member entry for this user with roles DRIVER and MANAGEMENT yields true. If
        // the user is not in the list, no roles remain and Any returns false. A role with a null
        // Role fails the pattern and does not count.
        CanManage = members.Where(member => member.User.Id == _api.User?.Id).SelectMany(member => member.Roles).Any(role => role.Role?.SystemKey is "OWNER" or "MANAGEMENT");
    }

    private Task SaveAsync() => RunAsync(async () =>
    {
        var company = _company.Selected;
        if (company is null) return;
        // Only the name is required; every other field passes through Optional and may be empty.
        if (string.IsNullOrWhiteSpace(Name))
            throw new InvalidOperationException("Bitte einen Firmennamen eingeben.");
        // Blank optional fields are sent as null and filled ones trimmed, e.g. " TAG " goes out as
        // "TAG".
        await _api.PatchAsync<JsonElement>($"companies/{Uri.EscapeDataString(company.Id)}", new
        {
            name = Name.Trim(),
            tag = Optional(Tag),
            logoUrl = Optional(LogoUrl),
            accentColor = Optional(AccentColor),
            truckersmpVtcId = Optional(TruckersMpVtcId)
        });
        SuccessMessage = "Firmendaten wurden gespeichert.";
        // The shell's reload replaces the selected company; its own page refresh is skipped while
        // this page is busy, so the page reloads itself afterwards.
        await _reloadCompanies();
        await LoadAsync();
    });

    private Task CreateAsync() => RunAsync(async () =>
    {
        if (string.IsNullOrWhiteSpace(NewCompanyName))
            throw new InvalidOperationException("Bitte einen Firmennamen eingeben.");
        await _api.PostAsync<JsonElement>("companies", new { name = NewCompanyName.Trim(), tag = Optional(NewCompanyTag) });
        // The form is cleared only after the POST succeeds, so a failed create keeps what the user
        // typed.
        NewCompanyName = NewCompanyTag = string.Empty;
        SuccessMessage = "Firma wurde angelegt.";
        await _reloadCompanies();
        await LoadAsync();
    });

    /// <summary>
    /// Whitespace-only input becomes null; anything else is trimmed.
    /// </summary>
    private static string? Optional(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
