/*
 * Backs a contracts page for the company chosen in CompanyContext. It loads one page of contracts,
 * the company's members and its contract templates from the desktop API, and offers commands to
 * create, assign, accept, reject, cancel and comment on contracts and to manage templates.
 * RefreshAsync wraps LoadAsync with a cancellation source, a busy flag and timing text. Most
 * mutating commands post to the API and then call LoadAsync, which clears every list and the
 * selection before refilling them. Command availability depends on CanManage, which comes from the
 * current user's roles, and on the current selections.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class ContractsPageViewModel : PageViewModel, ICancelablePage
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _company;
    private ContractListItem? _selected;
    private CompanyMember? _selectedDriver;
    private string _contractTitle = string.Empty;
    private string _sourceCity = string.Empty;
    private string _destinationCity = string.Empty;
    private string _cargoName = string.Empty;
    private decimal _plannedDistanceKm;
    private decimal _reward;
    /// <summary>
    /// Default deadline in days for new contracts; creating a contract leaves it unchanged, while
    /// applying a template overwrites it.
    /// </summary>
    private int _dueInDays = 7;
    private string _description = string.Empty;
    private string _commentBody = string.Empty;
    private bool _isInternalComment;
    private bool _canManage;
    private string? _successMessage;
    /// <summary>
    /// Source for the load currently running; RefreshAsync replaces it, and CancelPending cancels
    /// it.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    private ContractTemplateListItem? _selectedTemplate;
    private string _templateName = string.Empty;
    /// <summary>
    /// One-based page number sent to the paged contracts endpoint.
    /// </summary>
    private int _page = 1;
    private int _totalPages;
    private string _pageInfo = "Seite 1";
    private string _loadingDetail = "Noch nicht geladen";

    public ObservableCollection<ContractListItem> Contracts { get; } = [];
    public ObservableCollection<CompanyMember> Drivers { get; } = [];
    public ObservableCollection<ContractCommentListItem> Comments { get; } = [];
    public ObservableCollection<ContractTemplateListItem> Templates { get; } = [];

    public ContractsPageViewModel(DesktopApiClient api, CompanyContext company) : base("Aufträge", "Disposition, Fahrerzuweisung und laufende Touren")
    {
        _api = api;
        _company = company;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        CreateCommand = new AsyncRelayCommand(CreateAsync, () => CanManage);
        AssignCommand = new AsyncRelayCommand(AssignAsync, () => CanManage && Selected is not null && SelectedDriver is not null);
        // Accept and reject are enabled only while the current user's own assignment on the
        // selected contract is still "ASSIGNED".
        AcceptCommand = new AsyncRelayCommand(AcceptAsync, () => Selected?.CurrentUserAssignmentStatus == "ASSIGNED");
        RejectCommand = new AsyncRelayCommand(RejectAsync, () => Selected?.CurrentUserAssignmentStatus == "ASSIGNED");
        // The `is "OPEN" or "ACTIVE"` pattern applies to Status alone, so a null selection gives a
        // null Status and disables the command.
        CancelCommand = new AsyncRelayCommand(CancelAsync, () => CanManage && Selected?.Status is "OPEN" or "ACTIVE");
        AddCommentCommand = new AsyncRelayCommand(AddCommentAsync, () => Selected is not null && !string.IsNullOrWhiteSpace(CommentBody));
        UseTemplateCommand = new AsyncRelayCommand(UseTemplateAsync, () => SelectedTemplate is not null);
        SaveTemplateCommand = new AsyncRelayCommand(SaveTemplateAsync, () => CanManage);
        DeleteTemplateCommand = new AsyncRelayCommand(DeleteTemplateAsync, () => CanManage && SelectedTemplate is not null);
        PreviousPageCommand = new AsyncRelayCommand(PreviousPageAsync, () => Page > 1);
        NextPageCommand = new AsyncRelayCommand(NextPageAsync, () => Page < TotalPages);
    }

    /// <summary>
    /// When the selection actually changes, old comments are cleared at once and new ones are
    /// fetched without awaiting. LoadCommentsAsync discards a response that arrives after the
    /// selection has moved on.
    /// </summary>
    public ContractListItem? Selected { get => _selected; set { if (!SetProperty(ref _selected, value)) return; Comments.Clear(); RaiseCommandStates(); if (value is not null) _ = RunAsync(LoadCommentsAsync); } }
    public CompanyMember? SelectedDriver { get => _selectedDriver; set { if (SetProperty(ref _selectedDriver, value)) AssignCommand.RaiseCanExecuteChanged(); } }
    public string ContractTitle { get => _contractTitle; set => SetProperty(ref _contractTitle, value); }
    public string SourceCity { get => _sourceCity; set => SetProperty(ref _sourceCity, value); }
    public string DestinationCity { get => _destinationCity; set => SetProperty(ref _destinationCity, value); }
    public string CargoName { get => _cargoName; set => SetProperty(ref _cargoName, value); }
    public decimal PlannedDistanceKm { get => _plannedDistanceKm; set => SetProperty(ref _plannedDistanceKm, value); }
    public decimal Reward { get => _reward; set => SetProperty(ref _reward, value); }
    public int DueInDays { get => _dueInDays; set => SetProperty(ref _dueInDays, value); }
    public string Description { get => _description; set => SetProperty(ref _description, value); }
    public string CommentBody { get => _commentBody; set { if (SetProperty(ref _commentBody, value)) AddCommentCommand.RaiseCanExecuteChanged(); } }
    public bool IsInternalComment { get => _isInternalComment; set => SetProperty(ref _isInternalComment, value); }
    /// <summary>
    /// Private because it is derived in LoadAsync. A change re-evaluates every command whose
    /// predicate reads it.
    /// </summary>
    public bool CanManage { get => _canManage; private set { if (SetProperty(ref _canManage, value)) RaiseCommandStates(); } }
    public string? SuccessMessage { get => _successMessage; private set => SetProperty(ref _successMessage, value); }
    public ContractTemplateListItem? SelectedTemplate { get => _selectedTemplate; set { if (SetProperty(ref _selectedTemplate, value)) { UseTemplateCommand.RaiseCanExecuteChanged(); DeleteTemplateCommand.RaiseCanExecuteChanged(); } } }
    public string TemplateName { get => _templateName; set => SetProperty(ref _templateName, value); }
    public string PageInfo { get => _pageInfo; private set => SetProperty(ref _pageInfo, value); }
    public string LoadingDetail { get => _loadingDetail; private set => SetProperty(ref _loadingDetail, value); }

    /// <summary>
    /// Page and TotalPages raise no command updates themselves, so LoadAsync raises the paging
    /// commands after setting them.
    /// </summary>
    public int Page { get => _page; private set => SetProperty(ref _page, value); }
    public int TotalPages { get => _totalPages; private set => SetProperty(ref _totalPages, value); }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand CreateCommand { get; }
    public AsyncRelayCommand AssignCommand { get; }
    public AsyncRelayCommand AcceptCommand { get; }
    public AsyncRelayCommand RejectCommand { get; }
    public AsyncRelayCommand CancelCommand { get; }
    public AsyncRelayCommand AddCommentCommand { get; }
    public AsyncRelayCommand UseTemplateCommand { get; }
    public AsyncRelayCommand SaveTemplateCommand { get; }
    public AsyncRelayCommand DeleteTemplateCommand { get; }
    public AsyncRelayCommand PreviousPageCommand { get; }
    public AsyncRelayCommand NextPageCommand { get; }

    /// <summary>
    /// Starting a refresh cancels any load still running. In finally, busy is cleared only if this
    /// call's source is still current, so an older refresh that finishes late does not turn off the
    /// busy state of a newer one. Its own source is always disposed.
    /// </summary>
    public override async Task RefreshAsync()
    {
        CancelPending();
        var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        IsBusy = true;
        ErrorMessage = null;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await LoadAsync(cancellation.Token);
            LoadingDetail = $"Geladen in {stopwatch.ElapsedMilliseconds:N0} ms";
        }
        catch (OperationCanceledException)
        {
            LoadingDetail = "Ladevorgang abgebrochen";
        }
        catch (Exception ex) { ErrorMessage = ex.Message; LoadingDetail = $"Fehler nach {stopwatch.ElapsedMilliseconds:N0} ms"; }
        finally
        {
            // A newer refresh may have replaced _loadCancellation while this one was awaiting.
            if (ReferenceEquals(_loadCancellation, cancellation))
            {
                _loadCancellation = null;
                IsBusy = false;
            }
            cancellation.Dispose();
        }
    }

    public void CancelPending() => _loadCancellation?.Cancel();

    /// <summary>
    /// The token only reaches the three GET calls. Callers other than RefreshAsync pass none, so
    /// CancelPending cannot stop those reloads.
    /// </summary>
    private async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        var company = _company.Selected;
        // Setting Selected to null also clears Comments and re-evaluates the commands through its
        // setter. With no selected company, the page stays empty.
        Contracts.Clear(); Drivers.Clear(); Comments.Clear(); Templates.Clear(); Selected = null;
        if (company is null) return;
        var contractsTask = _api.GetAsync<PagedResult<ContractListItem>>($"contracts/paged?companyId={Uri.EscapeDataString(company.Id)}&page={Page}&pageSize=30", cancellationToken);
        var membersTask = _api.GetAsync<IReadOnlyList<CompanyMember>>($"companies/{Uri.EscapeDataString(company.Id)}/members", cancellationToken);
        var templatesTask = _api.GetAsync<IReadOnlyList<ContractTemplateListItem>>($"contracts/templates?companyId={Uri.EscapeDataString(company.Id)}", cancellationToken);
        // The three requests run concurrently. WhenAll faults if any of them fails, so no list is
        // refilled from a partial result.
        await Task.WhenAll(contractsTask, membersTask, templatesTask);
        // Checked again after the awaits so that a load cancelled late does not fill the lists
        // with stale data.
        cancellationToken.ThrowIfCancellationRequested();
        var contracts = await contractsTask;
        foreach (var item in contracts.Items) Contracts.Add(item);
        foreach (var template in await templatesTask) Templates.Add(template);
        TotalPages = contracts.TotalPages;
        // Zero results still show at least one page. For example, page 2 with TotalPages 5 and
        // Total 134 reads "Seite 2 von 5 · 134 Aufträge".
        PageInfo = $"Seite {contracts.Page} von {Math.Max(1, contracts.TotalPages)} · {contracts.Total:N0} Aufträge";
        foreach (var member in (await membersTask).Where(member => member.Status is "ACTIVE" or "PROBATION")) Drivers.Add(member);
        // Management rights come from the current user's own entry among the filtered members. If
        // that membership is not ACTIVE or PROBATION, none of its roles count.
        CanManage = Drivers.Where(member => member.User.Id == _api.User?.Id).SelectMany(member => member.Roles).Any(role => role.Role.SystemKey is "OWNER" or "MANAGEMENT" or "DISPATCH");
        SelectedDriver = Drivers.FirstOrDefault();
        PreviousPageCommand.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
    }

    private Task CreateAsync() => RunAsync(async () =>
    {
        var company = _company.Selected;
        if (company is null) return;
        // Titles are checked after trimming, so " A " gives length 1 and is rejected. Reward is
        // not validated.
        if (ContractTitle.Trim().Length < 2 || string.IsNullOrWhiteSpace(SourceCity) || string.IsNullOrWhiteSpace(DestinationCity) || string.IsNullOrWhiteSpace(CargoName) || PlannedDistanceKm <= 0 || DueInDays < 1)
            throw new InvalidOperationException("Bitte Titel, Start, Ziel, Fracht, Entfernung und eine gültige Frist eingeben.");
        var cargo = CargoName.Trim();
        // The cargo is sent both as a single name and as a one-element list, and the mass is fixed
        // at 1. The validity window runs from now (UTC, round-trip "O" format) to now plus
        // DueInDays, and a missing driver sends a null assignee.
        await _api.PostAsync<JsonElement>($"contracts?companyId={Uri.EscapeDataString(company.Id)}", new
        {
            title = ContractTitle.Trim(),
            description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
            sourceCity = SourceCity.Trim(),
            destinationCity = DestinationCity.Trim(),
            cargoName = cargo,
            cargoNames = new[] { cargo },
            plannedDistanceKm = PlannedDistanceKm,
            reward = Reward,
            cargoMass = 1,
            assignedMemberId = SelectedDriver?.Id,
            validFrom = DateTimeOffset.UtcNow.ToString("O"),
            validUntil = DateTimeOffset.UtcNow.AddDays(DueInDays).ToString("O")
        });
        // The chained assignment empties all five text fields. DueInDays is kept for the next
        // contract.
        ContractTitle = SourceCity = DestinationCity = CargoName = Description = string.Empty;
        PlannedDistanceKm = Reward = 0;
        SuccessMessage = "Auftrag wurde erstellt und gegebenenfalls direkt zugewiesen.";
        // Reloading resets Selected and SelectedDriver along with the lists.
        await LoadAsync();
    });

    private Task AssignAsync() => RunAsync(async () =>
    {
        if (Selected is null || SelectedDriver is null) return;
        await _api.PostAsync<JsonElement>($"contracts/{Selected.Id}/assign", new { driverMemberId = SelectedDriver.Id });
        // The success text is read before the reload, because LoadAsync replaces SelectedDriver.
        SuccessMessage = $"Auftrag wurde {SelectedDriver.User.Profile?.DisplayName ?? "dem Fahrer"} zugewiesen.";
        await LoadAsync();
    });

    private Task AcceptAsync() => RespondAsync(true);
    private Task RejectAsync() => RespondAsync(false);
    /// <summary>
    /// Accept and reject share one path. The flag picks the endpoint segment, and the request body
    /// is an empty object.
    /// </summary>
    private Task RespondAsync(bool accepted) => RunAsync(async () =>
    {
        if (Selected is null) return;
        await _api.PostAsync<JsonElement>($"contracts/{Selected.Id}/{(accepted ? "accept" : "reject")}", new { });
        SuccessMessage = accepted ? "Auftrag wurde angenommen." : "Auftrag wurde abgelehnt.";
        await LoadAsync();
    });

    private Task CancelAsync() => RunAsync(async () =>
    {
        if (Selected is null) return;
        // Cancelling is a status PATCH rather than a delete, so the contract stays in the list.
        await _api.PatchAsync<JsonElement>($"contracts/{Selected.Id}/status", new { status = "CANCELLED" });
        SuccessMessage = "Auftrag wurde storniert.";
        await LoadAsync();
    });

    private async Task LoadCommentsAsync()
    {
        if (Selected is null) return;
        // The id is captured before the await so the response can be matched against the selection
        // that is current when it arrives.
        var selectedId = Selected.Id;
        var comments = await _api.GetAsync<IReadOnlyList<ContractCommentListItem>>($"contracts/{selectedId}/comments");
        // If the selection changed or was cleared in the meantime, Selected?.Id no longer matches
        // and the response is dropped.
        if (Selected?.Id != selectedId) return;
        Comments.Clear();
        foreach (var comment in comments) Comments.Add(comment);
    }

    private Task AddCommentAsync() => RunAsync(async () =>
    {
        if (Selected is null || string.IsNullOrWhiteSpace(CommentBody)) return;
        await _api.PostAsync<JsonElement>($"contracts/{Selected.Id}/comments", new { body = CommentBody.Trim(), isInternal = IsInternalComment });
        // IsInternalComment is not reset, so the next line still reports the kind of comment that
        // was saved.
        CommentBody = string.Empty;
        SuccessMessage = IsInternalComment ? "Interne Notiz gespeichert." : "Kommentar gespeichert.";
        // Only the comments are reloaded, so the contract selection survives adding a comment.
        await LoadCommentsAsync();
    });

    /// <summary>
    /// Runs synchronously and returns a completed task only to fit AsyncRelayCommand. A null
    /// template reward becomes 0 and a null description becomes empty; TemplateName is left
    /// untouched.
    /// </summary>
    private Task UseTemplateAsync()
    {
        if (SelectedTemplate is not { } template) return Task.CompletedTask;
        ContractTitle = template.Title;
        SourceCity = template.SourceCity;
        DestinationCity = template.DestinationCity;
        CargoName = template.CargoName;
        PlannedDistanceKm = template.PlannedDistanceKm;
        Reward = template.Reward ?? 0;
        DueInDays = template.DueInDays;
        Description = template.Description ?? string.Empty;
        SuccessMessage = $"Vorlage „{template.Name}“ übernommen.";
        return Task.CompletedTask;
    }

    private Task SaveTemplateAsync() => RunAsync(async () =>
    {
        var company = _company.Selected;
        // This check is looser than CreateAsync's: the title only needs to be non-blank, and
        // DueInDays is sent without a range check.
        if (company is null || string.IsNullOrWhiteSpace(TemplateName) || string.IsNullOrWhiteSpace(ContractTitle) || string.IsNullOrWhiteSpace(SourceCity) || string.IsNullOrWhiteSpace(DestinationCity) || string.IsNullOrWhiteSpace(CargoName) || PlannedDistanceKm <= 0)
            throw new InvalidOperationException("Für eine Vorlage werden Name, Titel, Strecke, Fracht und Entfernung benötigt.");
        await _api.PostAsync<JsonElement>($"contracts/templates?companyId={Uri.EscapeDataString(company.Id)}", new
        {
            name = TemplateName.Trim(),
            title = ContractTitle.Trim(),
            description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
            sourceCity = SourceCity.Trim(),
            destinationCity = DestinationCity.Trim(),
            cargoName = CargoName.Trim(),
            plannedDistanceKm = PlannedDistanceKm,
            reward = Reward,
            dueInDays = DueInDays
        });
        TemplateName = string.Empty;
        SuccessMessage = "Auftragsvorlage wurde gespeichert.";
        await LoadAsync();
    });

    private Task DeleteTemplateAsync() => RunAsync(async () =>
    {
        if (SelectedTemplate is null) return;
        await _api.DeleteAsync($"contracts/templates/{SelectedTemplate.Id}");
        SuccessMessage = "Vorlage wurde entfernt.";
        // Cleared before the reload so the delete command is disabled while the list refreshes.
        SelectedTemplate = null;
        await LoadAsync();
    });

    /// <summary>
    /// The page is clamped before refreshing, so from page 1 it stays 1, and from page 4 of 4 the
    /// next-page action stays at 4.
    /// </summary>
    private Task PreviousPageAsync() { Page = Math.Max(1, Page - 1); return RefreshAsync(); }
    private Task NextPageAsync() { Page = Math.Min(TotalPages, Page + 1); return RefreshAsync(); }

    /// <summary>
    /// Refresh, template use and paging commands are not included here. Their predicates are
    /// re-evaluated from their own setters or from LoadAsync.
    /// </summary>
    private void RaiseCommandStates()
    {
        AssignCommand.RaiseCanExecuteChanged();
        CreateCommand.RaiseCanExecuteChanged();
        AcceptCommand.RaiseCanExecuteChanged();
        RejectCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
        AddCommentCommand.RaiseCanExecuteChanged();
        SaveTemplateCommand.RaiseCanExecuteChanged();
        DeleteTemplateCommand.RaiseCanExecuteChanged();
    }
}
