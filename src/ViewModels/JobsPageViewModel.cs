using System.Collections.ObjectModel;
using System.Text.Json;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class JobsPageViewModel : PageViewModel, ICancelablePage, IAutoRefreshPage
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _company;
    private CancellationTokenSource? _loadCancellation;
    private LiveDispatchOverview? _live;
    private JobDetailResponse? _selectedJob;
    private string? _selectedJobCompanyId;
    private string _reviewNote = string.Empty;
    private string? _successMessage;
    private int _page = 1;
    private int _totalPages;
    private string _pageInfo = "Seite 1";

    // The list rows use the full trip record; the list route returns the same shape as the detail.
    public ObservableCollection<JobDetailData> Jobs { get; } = [];
    public ObservableCollection<LiveDriverItem> LiveDrivers { get; } = [];

    public JobsPageViewModel(DesktopApiClient api, CompanyContext companyContext) : base("Fahrten", "Aufgezeichnete Fahrten und Live-Karte der Firma")
    {
        _api = api;
        _company = companyContext;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        OpenJobCommand = new RelayCommand<JobDetailData>(job => _ = ShowJobAsync(job.Id));
        // A live driver's id is the id of the trip being recorded, so a click on the map opens it.
        OpenDriverCommand = new RelayCommand<LiveDriverItem>(driver => _ = ShowJobAsync(driver.Id));
        CloseJobCommand = new RelayCommand<object?>(_ => SelectedJob = null);
        ApproveCommand = new AsyncRelayCommand(() => ReviewAsync("APPROVED"), () => CanReview);
        RejectCommand = new AsyncRelayCommand(() => ReviewAsync("REJECTED"), () => CanReview);
        RequestChangesCommand = new AsyncRelayCommand(() => ReviewAsync("NEEDS_CHANGES"), () => CanReview);
        PreviousPageCommand = new AsyncRelayCommand(() => { Page = Math.Max(1, Page - 1); return RefreshAsync(); }, () => Page > 1);
        NextPageCommand = new AsyncRelayCommand(() => { Page = Math.Min(TotalPages, Page + 1); return RefreshAsync(); }, () => Page < TotalPages);
    }

    public LiveDispatchOverview? Live { get => _live; private set => SetProperty(ref _live, value); }

    /// <summary>
    /// Replaced as a whole on every load, so the route map's RoutePoints and Events bindings see the
    /// new lists (the map does not observe collections).
    /// </summary>
    public JobDetailResponse? SelectedJob
    {
        get => _selectedJob;
        private set
        {
            var previousId = _selectedJob?.Job.Id;
            if (!SetProperty(ref _selectedJob, value)) return;
            // A reload of the same trip keeps a note being typed; another trip starts empty.
            if (value?.Job.Id != previousId) ReviewNote = string.Empty;
            OnPropertyChanged(nameof(HasSelectedJob));
            OnPropertyChanged(nameof(CanReview));
            ApproveCommand.RaiseCanExecuteChanged();
            RejectCommand.RaiseCanExecuteChanged();
            RequestChangesCommand.RaiseCanExecuteChanged();
        }
    }

    public bool HasSelectedJob => SelectedJob is not null;
    public bool CanReview => SelectedJob?.CanReview == true;
    public string ReviewNote { get => _reviewNote; set => SetProperty(ref _reviewNote, value); }
    public string? SuccessMessage { get => _successMessage; private set => SetProperty(ref _successMessage, value); }
    public int Page { get => _page; private set => SetProperty(ref _page, value); }
    public int TotalPages { get => _totalPages; private set => SetProperty(ref _totalPages, value); }
    public string PageInfo { get => _pageInfo; private set => SetProperty(ref _pageInfo, value); }

    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand<JobDetailData> OpenJobCommand { get; }
    public RelayCommand<LiveDriverItem> OpenDriverCommand { get; }
    public RelayCommand<object?> CloseJobCommand { get; }
    public AsyncRelayCommand ApproveCommand { get; }
    public AsyncRelayCommand RejectCommand { get; }
    public AsyncRelayCommand RequestChangesCommand { get; }
    public AsyncRelayCommand PreviousPageCommand { get; }
    public AsyncRelayCommand NextPageCommand { get; }

    public TimeSpan AutoRefreshInterval => TimeSpan.FromSeconds(15);

    /// <summary>A manual refresh also reloads the open trip; the timer refreshes only the lists.</summary>
    public override Task RefreshAsync() => LoadCancelableAsync(async token =>
    {
        await LoadListsAsync(token);
        if (SelectedJob is { } open) await LoadJobAsync(open.Job.Id, token);
    }, rethrow: false);

    public Task AutoRefreshAsync() => LoadCancelableAsync(LoadListsAsync, rethrow: false);

    /// <summary>
    /// Loads the page and the trip. Unlike the page's own loads it throws when loading fails, so
    /// the shell's notification path can fall back to the notification list.
    /// </summary>
    public Task OpenJobAsync(string jobId) => LoadCancelableAsync(async token =>
    {
        await LoadListsAsync(token);
        await LoadJobAsync(jobId, token);
    }, rethrow: true);

    public void CancelPending() => _loadCancellation?.Cancel();

    private Task ShowJobAsync(string jobId) => LoadCancelableAsync(token => LoadJobAsync(jobId, token), rethrow: false);

    /// <summary>
    /// Only the newest load fills the page: starting one cancels the one in flight, and only the
    /// newest clears IsBusy. A cancelled load is silent, because the user has moved on.
    /// </summary>
    private async Task LoadCancelableAsync(Func<CancellationToken, Task> load, bool rethrow)
    {
        CancelPending();
        var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await load(cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            if (rethrow) throw;
        }
        finally
        {
            if (ReferenceEquals(_loadCancellation, cancellation))
            {
                _loadCancellation = null;
                IsBusy = false;
            }
            cancellation.Dispose();
        }
    }

    private async Task LoadListsAsync(CancellationToken cancellationToken)
    {
        var company = _company.Selected;
        // An open trip of another company is closed, so a company switch never shows a foreign trip.
        if (company?.Id != _selectedJobCompanyId) SelectedJob = null;
        if (company is null)
        {
            Jobs.Clear();
            LiveDrivers.Clear();
            Live = null;
            return;
        }

        var companyId = Uri.EscapeDataString(company.Id);
        var jobsTask = _api.GetAsync<PagedResult<JobDetailData>>($"jobs/paged?companyId={companyId}&page={Page}&pageSize=30", cancellationToken);
        var liveTask = _api.GetAsync<LiveDispatchOverview>($"dispatch/live?companyId={companyId}", cancellationToken);
        await Task.WhenAll(jobsTask, liveTask);
        cancellationToken.ThrowIfCancellationRequested();
        var jobs = await jobsTask;
        Replace(Jobs, jobs.Items);
        TotalPages = jobs.TotalPages;
        PageInfo = $"Seite {jobs.Page} von {Math.Max(1, jobs.TotalPages)} · {jobs.Total:N0} Fahrten";
        Live = await liveTask;
        Replace(LiveDrivers, Live.Drivers);
        PreviousPageCommand.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
    }

    private async Task LoadJobAsync(string jobId, CancellationToken cancellationToken)
    {
        var job = await _api.GetAsync<JobDetailResponse>($"jobs/{Uri.EscapeDataString(jobId)}", cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        _selectedJobCompanyId = _company.Selected?.Id;
        SelectedJob = job;
    }

    private Task ReviewAsync(string status) => RunAsync(async () =>
    {
        if (SelectedJob is not { CanReview: true } job) return;
        await _api.PostAsync<JsonElement>($"jobs/{Uri.EscapeDataString(job.Job.Id)}/reviews", new { status, note = ReviewNote.Trim() });
        SuccessMessage = "Prüfung wurde gespeichert.";
        await LoadListsAsync(CancellationToken.None);
        await LoadJobAsync(job.Job.Id, CancellationToken.None);
    });

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source) target.Add(item);
    }
}
