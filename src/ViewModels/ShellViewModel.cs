/*
 * Acts as the top-level view model of the desktop shell. It builds every page view model, groups
 * them into a sidebar navigation, tracks the current page and the selected company, and drives
 * login, registration and logout through the API client. Three dispatcher timers poll in the
 * background: every 3 seconds for game and outbox status, every 15 seconds for notifications, and
 * every second for the current page's auto-refresh countdown. Page refreshes go through
 * RefreshPageAsync and MarkPageRefreshed, which share _lastRefreshByPage and _nextAutoRefreshAt
 * with the auto-refresh tick. _isInitializing starts true, so auto-refresh stays paused until
 * InitializeAsync has finished.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Mail;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;
using System.Text.Json;
using System.Windows.Threading;

namespace Pelretia.Telemetry.ViewModels;

/// <summary>
/// Disposable because it subscribes to the telemetry StatusChanged event and starts timers whose
/// Tick handlers point back at this instance; Dispose detaches both and disposes the services it
/// owns.
/// </summary>
public sealed class ShellViewModel : ObservableObject, IDisposable
{
    private readonly DesktopApiClient _api;
    private readonly AppSettingsStore _settings;
    private readonly CompanyContext _companyContext;
    private readonly GameDetectionService _games;
    private readonly OfflineEventStore _outbox;
    private readonly TelemetryCoordinator _telemetry;
    private readonly UpdateService _updates;
    private readonly DispatcherTimer _statusTimer;
    private readonly DispatcherTimer _notificationTimer;
    private readonly DispatcherTimer _autoRefreshTimer;
    /// <summary>
    /// Holds the UTC time of the last completed refresh for each page. Only the detail text of the
    /// auto-refresh status reads it, so a page missing from it shows as not yet refreshed.
    /// </summary>
    private readonly Dictionary<PageViewModel, DateTimeOffset> _lastRefreshByPage = new();
    private PageViewModel? _currentPage;
    private CompanySummary? _selectedCompany;
    private bool _isAuthenticated;
    /// <summary>
    /// Starts true so that GetAutoRefreshPauseReason holds back automatic refreshes until
    /// InitializeAsync reaches its finally block.
    /// </summary>
    private bool _isInitializing = true;
    private bool _isLoginBusy;
    private string _apiBaseUrl;
    private string _loginEmail = string.Empty;
    private string? _loginError;
    private string _registerDisplayName = string.Empty;
    private string? _registerError;
    private string? _registerMessage;
    private bool _isRegisterBusy;
    private string _connectionStatus = "Offline";
    private string _gameStatus = "Kein Spiel";
    private int _pendingEvents;
    private int _unreadNotifications;
    /// <summary>
    /// Ids of notifications already seen in this login session, compared ordinally. A notification
    /// raises a desktop popup only when its id is added here for the first time. LogoutAsync clears
    /// the set.
    /// </summary>
    private readonly HashSet<string> _knownNotificationIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Prevents overlapping notification polls when a timer tick and an explicit call such as the
    /// one in LoginAsync run at the same time.
    /// </summary>
    private bool _isNotificationRefreshRunning;
    /// <summary>
    /// While false, the next successful poll only records the existing ids as a baseline and raises
    /// no popups, so old notifications do not flood the desktop after login.
    /// </summary>
    private bool _notificationBaselineLoaded;
    /// <summary>
    /// Skips a status tick that arrives while the previous tick is still awaiting the outbox count.
    /// </summary>
    private bool _isStatusRefreshRunning;
    private string? _lastLocalTelemetryError;
    /// <summary>
    /// MinValue makes the first telemetry error alert at once, whatever its text.
    /// </summary>
    private DateTimeOffset _lastLocalTelemetryAlertAt = DateTimeOffset.MinValue;
    private bool _isSidebarCollapsed;
    private bool _isAutoRefreshRunning;
    /// <summary>
    /// MinValue means the refresh is already due. The constructor overwrites it as soon as
    /// CurrentPage is assigned and ScheduleAutoRefresh runs.
    /// </summary>
    private DateTimeOffset _nextAutoRefreshAt = DateTimeOffset.MinValue;
    private string _autoRefreshStatus = "AUTO · BEREIT";
    private string _autoRefreshDetail = "Automatische Aktualisierung wird vorbereitet";
    private string _autoRefreshColor = "#42D77D";
    private string _versionStatus = $"Windows Client {AppInfo.CurrentVersion} · API wird geprüft";

    /// <summary>
    /// LoadCompaniesAsync clears and refills this list; LogoutAsync empties it.
    /// OpenNotificationTargetAsync searches it to switch to a notification's company.
    /// </summary>
    public ObservableCollection<CompanySummary> Companies { get; } = [];
    /// <summary>
    /// Order matters here: the pages must exist before Navigation captures them, and
    /// NavigationGroups must exist before CurrentPage is assigned, because the CurrentPage setter
    /// walks the groups to mark the active one.
    /// </summary>
    public ShellViewModel(
        DesktopApiClient api,
        AppSettingsStore settings,
        CompanyContext companyContext,
        GameDetectionService games,
        OfflineEventStore outbox,
        AutostartService autostart,
        TelemetryCoordinator telemetry,
        ScsPluginInstallationService plugins,
        UpdateService updates,
        SystemDiagnosticsService diagnostics,
        ScsGarageSyncService garageSync)
    {
        (_api, _settings, _companyContext, _games, _outbox, _telemetry, _updates) = (api, settings, companyContext, games, outbox, telemetry, updates);
        // Paired with the unsubscribe in Dispose.
        _telemetry.StatusChanged += OnTelemetryStatusChanged;
        // Seeds the editable login-form URL from stored settings. Later edits are written back
        // only by SaveApiBaseUrlAsync, during login or registration.
        _apiBaseUrl = settings.Current.ApiBaseUrl;
        _isSidebarCollapsed = settings.Current.SidebarCollapsed;
        Dashboard = new DashboardPageViewModel(api, companyContext, outbox, games, telemetry);
        Live = new LivePageViewModel(games, outbox, settings, telemetry);
        Jobs = new JobsPageViewModel(api, companyContext);
        Contracts = new ContractsPageViewModel(api, companyContext);
        Dispatch = new DispatchPageViewModel(api, companyContext);
        Members = new MembersPageViewModel(api, companyContext);
        Fleet = new FleetPageViewModel(api, companyContext, settings, garageSync);
        Workshop = new WorkshopPageViewModel(api, companyContext);
        Events = new EventsPageViewModel(api, companyContext);
        Finance = new FinancePageViewModel(api, companyContext);
        Controlling = new ControllingPageViewModel(api, companyContext, new ControllingReportService());
        Personnel = new PersonnelPageViewModel(api, companyContext, new PersonnelReportService());
        Statistics = new StatisticsPageViewModel(api, companyContext);
        Career = new CareerPageViewModel(api, companyContext);
        News = new NewsPageViewModel(api, companyContext);
        Applications = new ApplicationsPageViewModel(api, companyContext);
        // The notifications page receives callbacks, so it can open a notification's target
        // through the shell and push its own unread count into the badge.
        Notifications = new NotificationsPageViewModel(api, OpenNotificationTargetAsync, SetUnreadNotifications);
        Diagnostics = new DiagnosticsPageViewModel(diagnostics);
        Audit = new AuditPageViewModel(api, companyContext);
        // Receives LoadCompaniesAsync as a callback, so that page can trigger a reload of
        // Companies and of the selection.
        Company = new CompanyPageViewModel(api, companyContext, LoadCompaniesAsync);
        Settings = new SettingsPageViewModel(settings, autostart, plugins, updates, api, games, telemetry);
        // Flat list of all destinations. Its keys are used by ItemsFor to build the groups and by
        // OpenNotificationTargetAsync to resolve a notification's destination, so each key must be
        // unique.
        Navigation =
        [
            new NavigationItem("dashboard", "Übersicht", "\uE80F", Dashboard),
            new NavigationItem("live", "Live-Fahrt", "\uE95A", Live),
            new NavigationItem("jobs", "Fahrten", "\uE8F1", Jobs),
            new NavigationItem("contracts", "Aufträge", "\uE9D5", Contracts),
            new NavigationItem("dispatch", "Disposition", "\uE8AB", Dispatch),
            new NavigationItem("members", "Fahrer", "\uE716", Members),
            new NavigationItem("applications", "Bewerbungen", "\uE8A1", Applications),
            new NavigationItem("company", "Firma", "\uE821", Company),
            new NavigationItem("fleet", "Fuhrpark", "\uE7C8", Fleet),
            new NavigationItem("workshop", "Werkstatt", "\uE90F", Workshop),
            new NavigationItem("events", "Konvois", "\uE787", Events),
            new NavigationItem("finance", "Finanzen", "\uE8C7", Finance),
            new NavigationItem("controlling", "Controlling", "\uE9D2", Controlling),
            new NavigationItem("personnel", "Personal", "\uE8D4", Personnel),
            new NavigationItem("statistics", "Statistiken", "\uE9D2", Statistics),
            new NavigationItem("career", "Karriere", "\uE735", Career),
            new NavigationItem("news", "Firmennews", "\uE789", News),
            new NavigationItem("notifications", "Meldungen", "\uE7F4", Notifications),
            new NavigationItem("diagnostics", "Systemdiagnose", "\uE9D9", Diagnostics),
            new NavigationItem("audit", "Revision", "\uE9D5", Audit),
            new NavigationItem("settings", "Einstellungen", "\uE713", Settings)
        ];
        // Without a stored list, only the workspace group starts expanded. A stored empty list
        // leaves every group collapsed.
        var expandedGroupKeys = (settings.Current.ExpandedSidebarGroups ?? ["workspace"]).ToHashSet(StringComparer.Ordinal);
        // Each group gets OnNavigationGroupExpansionChanged, so expanding or collapsing any group
        // persists the full set of expanded keys.
        NavigationGroups =
        [
            new("workspace", "Arbeitsplatz", "\uE80F", ItemsFor("dashboard", "live", "jobs", "contracts", "dispatch"), expandedGroupKeys.Contains("workspace"), OnNavigationGroupExpansionChanged),
            new("company", "Spedition", "\uE821", ItemsFor("members", "applications", "company", "fleet", "workshop", "finance", "controlling", "personnel", "statistics"), expandedGroupKeys.Contains("company"), OnNavigationGroupExpansionChanged),
            new("community", "Community", "\uE716", ItemsFor("events", "career", "news", "notifications"), expandedGroupKeys.Contains("community"), OnNavigationGroupExpansionChanged),
            new("administration", "Verwaltung", "\uE713", ItemsFor("diagnostics", "audit", "settings"), expandedGroupKeys.Contains("administration"), OnNavigationGroupExpansionChanged)
        ];
        // Makes sure every navigation item sits in exactly one group. If a key were left out of
        // every ItemsFor call, the count would be one short, for example 20 against 21, and the
        // constructor would throw. If a key appeared in two groups, the count would be 22 and it
        // would also throw. A misspelled key is silently dropped by ItemsFor and is caught here
        // the same way.
        var navigationKeys = NavigationGroups.SelectMany(group => group.Items).Select(item => item.Key).ToArray();
        if (
            navigationKeys.Length != Navigation.Count ||
            navigationKeys.Distinct(StringComparer.Ordinal).Count() != Navigation.Count)
        {
            throw new InvalidOperationException("Die kategorisierte Navigation enthält nicht alle Ziele genau einmal.");
        }
        // Runs the setter's side effects: it marks the workspace group active and schedules the
        // dashboard's first automatic refresh before any timer starts.
        CurrentPage = Dashboard;
        NavigateCommand = new RelayCommand<NavigationItem>(Navigate);
        LogoutCommand = new AsyncRelayCommand(LogoutAsync);
        RefreshCommand = new AsyncRelayCommand(RefreshCurrentAsync);
        OpenNotificationsCommand = new AsyncRelayCommand(OpenNotificationsAsync);
        ToggleSidebarCommand = new AsyncRelayCommand(ToggleSidebarAsync);
        _statusTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        _statusTimer.Tick += OnStatusTimerTick;
        _statusTimer.Start();

        // Polls every 15 seconds. RefreshUnreadNotificationsAsync returns immediately while no
        // user is signed in, so ticks before login cost nothing.
        _notificationTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(15)
        };
        _notificationTimer.Tick += OnNotificationTimerTick;
        _notificationTimer.Start();

        // Ticks every second so the countdown text stays current. A refresh fires only once
        // _nextAutoRefreshAt has passed and no pause reason applies.
        _autoRefreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _autoRefreshTimer.Tick += OnAutoRefreshTick;
        _autoRefreshTimer.Start();
    }
    public IReadOnlyList<NavigationItem> Navigation { get; }

    public IReadOnlyList<NavigationGroup> NavigationGroups { get; }

    public DashboardPageViewModel Dashboard { get; }

    public LivePageViewModel Live { get; }

    public JobsPageViewModel Jobs { get; }

    public ContractsPageViewModel Contracts { get; }

    public DispatchPageViewModel Dispatch { get; }

    public MembersPageViewModel Members { get; }

    public CompanyPageViewModel Company { get; }

    public FleetPageViewModel Fleet { get; }

    public WorkshopPageViewModel Workshop { get; }

    public EventsPageViewModel Events { get; }

    public FinancePageViewModel Finance { get; }

    public ControllingPageViewModel Controlling { get; }

    public PersonnelPageViewModel Personnel { get; }

    public StatisticsPageViewModel Statistics { get; }

    public CareerPageViewModel Career { get; }

    public NewsPageViewModel News { get; }

    public ApplicationsPageViewModel Applications { get; }

    public NotificationsPageViewModel Notifications { get; }

    public DiagnosticsPageViewModel Diagnostics { get; }

    public AuditPageViewModel Audit { get; }

    public SettingsPageViewModel Settings { get; }

    public RelayCommand<NavigationItem> NavigateCommand { get; }

    public AsyncRelayCommand LogoutCommand { get; }

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand OpenNotificationsCommand { get; }

    public AsyncRelayCommand ToggleSidebarCommand { get; }

    /// <summary>
    /// Raised for newly seen unread notifications that pass DesktopNotificationPolicy, and for
    /// throttled local telemetry errors. The telemetry path goes through the application dispatcher
    /// before raising it.
    /// </summary>
    public event Action<NotificationListItem>? DesktopNotificationRequested;

    /// <summary>
    /// The side effects run only when the page actually changes. Assigning the page that is already
    /// current neither changes group highlighting nor restarts the countdown.
    /// </summary>
    public PageViewModel? CurrentPage
    {
        get => _currentPage;
        private set
        {
            if (SetProperty(ref _currentPage, value))
            {
                UpdateActiveNavigationGroup(value);
                ScheduleAutoRefresh(value);
            }
        }
    }

    /// <summary>
    /// A changed selection is pushed into the shared CompanyContext, which the page view models
    /// read. The new company id is persisted, and the current page is refreshed. Both tasks start
    /// without being awaited, so the setter returns before either finishes.
    /// </summary>
    public CompanySummary? SelectedCompany
    {
        get => _selectedCompany;
        set
        {
            if (SetProperty(ref _selectedCompany, value))
            {
                _companyContext.Selected = value;
                _ = PersistCompanySelectionAsync(value);
                _ = RefreshCurrentAsync();
            }
        }
    }

    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        private set => SetProperty(ref _isAuthenticated, value);
    }

    public bool IsInitializing
    {
        get => _isInitializing;
        private set => SetProperty(ref _isInitializing, value);
    }

    public bool IsLoginBusy
    {
        get => _isLoginBusy;
        private set => SetProperty(ref _isLoginBusy, value);
    }

    public string ApiBaseUrl
    {
        get => _apiBaseUrl;
        set => SetProperty(ref _apiBaseUrl, value);
    }

    public string LoginEmail
    {
        get => _loginEmail;
        set => SetProperty(ref _loginEmail, value);
    }

    public string? LoginError
    {
        get => _loginError;
        private set => SetProperty(ref _loginError, value);
    }

    public string RegisterDisplayName
    {
        get => _registerDisplayName;
        set => SetProperty(ref _registerDisplayName, value);
    }

    public string? RegisterError
    {
        get => _registerError;
        private set => SetProperty(ref _registerError, value);
    }

    public string? RegisterMessage
    {
        get => _registerMessage;
        private set => SetProperty(ref _registerMessage, value);
    }

    public bool IsRegisterBusy
    {
        get => _isRegisterBusy;
        private set => SetProperty(ref _isRegisterBusy, value);
    }

    /// <summary>
    /// Computed from the API client's user. Every place that changes the authentication state
    /// raises PropertyChanged for it by hand.
    /// </summary>
    public string DisplayName => _api.User?.DisplayName ?? "—";

    public string ConnectionStatus
    {
        get => _connectionStatus;
        private set => SetProperty(ref _connectionStatus, value);
    }

    public string GameStatus
    {
        get => _gameStatus;
        private set => SetProperty(ref _gameStatus, value);
    }

    public int PendingEvents
    {
        get => _pendingEvents;
        private set => SetProperty(ref _pendingEvents, value);
    }

    /// <summary>
    /// Also raises HasUnreadNotifications, because that property is derived and has no backing
    /// field.
    /// </summary>
    public int UnreadNotifications
    {
        get => _unreadNotifications;
        private set
        {
            if (SetProperty(ref _unreadNotifications, value))
                OnPropertyChanged(nameof(HasUnreadNotifications));
        }
    }

    public bool HasUnreadNotifications => UnreadNotifications > 0;

    /// <summary>
    /// Raises the glyph and tooltip properties because they are derived from this flag.
    /// </summary>
    public bool IsSidebarCollapsed
    {
        get => _isSidebarCollapsed;
        private set
        {
            if (SetProperty(ref _isSidebarCollapsed, value))
            {
                OnPropertyChanged(nameof(SidebarToggleGlyph));
                OnPropertyChanged(nameof(SidebarToggleToolTip));
            }
        }
    }

    public string SidebarToggleGlyph => IsSidebarCollapsed ? "\uE76C" : "\uE76B";

    public string SidebarToggleToolTip => IsSidebarCollapsed
        ? "Navigation ausklappen"
        : "Navigation einklappen";

    public string AutoRefreshStatus
    {
        get => _autoRefreshStatus;
        private set => SetProperty(ref _autoRefreshStatus, value);
    }

    public string AutoRefreshDetail
    {
        get => _autoRefreshDetail;
        private set => SetProperty(ref _autoRefreshDetail, value);
    }

    public string AutoRefreshColor
    {
        get => _autoRefreshColor;
        private set => SetProperty(ref _autoRefreshColor, value);
    }

    public string VersionStatus
    {
        get => _versionStatus;
        private set => SetProperty(ref _versionStatus, value);
    }

    /// <summary>
    /// Read from the current settings on every access, so a changed preference takes effect without
    /// restarting.
    /// </summary>
    public bool ShouldMinimizeToTray => _settings.Current.MinimizeToTray;

    /// <summary>
    /// Restores a stored session. On success it loads companies, refreshes the dashboard and runs
    /// the first notification poll, which only records the baseline. The version check runs after
    /// the finally block in every case and catches its own errors.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsInitializing = true;
        try
        {
            IsAuthenticated = await _api.RestoreAsync();
            ConnectionStatus = IsAuthenticated ? "Verbunden" : "Nicht angemeldet";
            OnPropertyChanged(nameof(DisplayName));
            if (IsAuthenticated)
            {
                await LoadCompaniesAsync();
                await RefreshPageAsync(Dashboard, automatic: false);
                await RefreshUnreadNotificationsAsync();
            }
        }
        catch (Exception)
        {
            // Asks the API client again so the two failure cases can be told apart: a session that
            // was restored while the later loading failed shows a server-unreachable status, and
            // any other failure shows the user as not signed in.
            IsAuthenticated = _api.IsAuthenticated;
            ConnectionStatus = IsAuthenticated
                ? "Server vorübergehend nicht erreichbar"
                : "Nicht angemeldet";
            OnPropertyChanged(nameof(DisplayName));
        }
        finally
        {
            IsInitializing = false;
        }

        await RefreshApiVersionAsync();
    }

    /// <summary>
    /// The guard ignores a second call while one is still running. The URL is normalized and
    /// persisted before the login request is sent. An exception after IsAuthenticated is set, for
    /// example from LoadCompaniesAsync, leaves the user signed in while LoginError shows the
    /// message.
    /// </summary>
    public async Task LoginAsync(string password)
    {
        if (IsLoginBusy)
        {
            return;
        }

        IsLoginBusy = true;
        LoginError = null;
        try
        {
            await SaveApiBaseUrlAsync();
            await _api.LoginAsync(LoginEmail.Trim(), password);
            await RefreshApiVersionAsync();
            IsAuthenticated = true;
            ConnectionStatus = "Verbunden";
            OnPropertyChanged(nameof(DisplayName));
            await LoadCompaniesAsync();
            await RefreshPageAsync(Dashboard, automatic: false);
            await RefreshUnreadNotificationsAsync();
        }
        catch (Exception exception)
        {
            LoginError = exception.Message;
        }
        finally
        {
            IsLoginBusy = false;
        }
    }

    /// <summary>
    /// All checks run before the busy flag is set, so a rejected form never blocks the button. Each
    /// failed check sets RegisterError and returns, so only the first problem found is reported.
    /// </summary>
    public async Task RegisterAsync(string password, string confirmation)
    {
        if (IsRegisterBusy)
        {
            return;
        }

        RegisterError = null;
        RegisterMessage = null;
        var email = LoginEmail.Trim();
        // After trimming, the address must be 1 to 320 characters long and must parse. The parsed
        // Address must equal the input, ignoring case. A display-name form, such as a name
        // followed by an address in angle brackets, parses, but its Address differs from the
        // input, so it is rejected.
        if (
            email.Length == 0 ||
            email.Length > 320 ||
            !MailAddress.TryCreate(email, out var parsedEmail) ||
            !parsedEmail.Address.Equals(email, StringComparison.OrdinalIgnoreCase))
        {
            RegisterError = "Bitte gib eine gültige E-Mail-Adresse ein.";
            return;
        }

        var displayName = RegisterDisplayName.Trim();
        // Length limits apply after trimming, so a name of three spaces has length 0 and fails.
        if (displayName.Length is < 2 or > 80)
        {
            RegisterError = "Der Anzeigename muss zwischen 2 und 80 Zeichen lang sein.";
            return;
        }

        // The match is checked before the length limits, so mismatched inputs are reported as a
        // mismatch even when both are too short.
        if (password != confirmation)
        {
            RegisterError = "Die Passwörter stimmen nicht überein.";
            return;
        }

        if (password.Length < 12)
        {
            RegisterError = "Das Passwort muss mindestens 12 Zeichen lang sein.";
            return;
        }

        if (password.Length > 128)
        {
            RegisterError = "Das Passwort darf höchstens 128 Zeichen lang sein.";
            return;
        }

        IsRegisterBusy = true;
        try
        {
            await SaveApiBaseUrlAsync();
            // Registration is followed by an immediate login with the same credentials.
            // RegisterMessage is set before the later steps, so if one of them fails, both the
            // message and RegisterError are shown.
            var result = await _api.RegisterAsync(email, password, displayName);
            RegisterMessage = result.Message;

            await _api.LoginAsync(email, password);
            await RefreshApiVersionAsync();
            IsAuthenticated = true;
            ConnectionStatus = "Verbunden";
            OnPropertyChanged(nameof(DisplayName));
            await LoadCompaniesAsync();
            await RefreshPageAsync(Dashboard, automatic: false);
            await RefreshUnreadNotificationsAsync();
        }
        catch (Exception exception)
        {
            RegisterError = exception.Message;
        }
        finally
        {
            IsRegisterBusy = false;
        }
    }

    /// <summary>
    /// Timers stop first so that no tick runs against services that are being disposed. Pending
    /// page work is cancelled, Live is disposed, and the telemetry handler is removed before the
    /// coordinator itself is disposed.
    /// </summary>
    public void Dispose()
    {
        _statusTimer.Stop();
        _statusTimer.Tick -= OnStatusTimerTick;
        _notificationTimer.Stop();
        _notificationTimer.Tick -= OnNotificationTimerTick;
        _autoRefreshTimer.Stop();
        _autoRefreshTimer.Tick -= OnAutoRefreshTick;
        foreach (var page in Navigation.Select(item => item.Page).Distinct().OfType<ICancelablePage>())
            page.CancelPending();
        Live.Dispose();
        _telemetry.StatusChanged -= OnTelemetryStatusChanged;
        _telemetry.Dispose();
        _updates.Dispose();
        _api.Dispose();
    }

    /// <summary>
    /// Replaces the whole list, then picks the stored company id if the list still contains it,
    /// otherwise the first company, or null for an empty list. Going through the SelectedCompany
    /// setter persists that choice and refreshes the current page. For example, a stored id that is
    /// no longer returned makes the first company selected, and its id is saved.
    /// </summary>
    private async Task LoadCompaniesAsync()
    {
        var companies = await _api.GetAsync<IReadOnlyList<CompanySummary>>("companies");
        Companies.Clear();
        foreach (var company in companies)
        {
            Companies.Add(company);
        }

        SelectedCompany = companies.FirstOrDefault(company =>
                              company.Id == _settings.Current.SelectedCompanyId)
                          ?? companies.FirstOrDefault();
    }

    /// <summary>
    /// State is reset only after the API logout returns; if that call throws, the shell stays
    /// signed in. Setting SelectedCompany to null persists a null id, so the next login falls back
    /// to the first company. Clearing the known ids and the baseline flag makes the next poll
    /// rebuild the baseline without popups.
    /// </summary>
    private async Task LogoutAsync()
    {
        await _api.LogoutAsync();
        Companies.Clear();
        SelectedCompany = null;
        IsAuthenticated = false;
        UnreadNotifications = 0;
        _knownNotificationIds.Clear();
        _notificationBaselineLoaded = false;
        ConnectionStatus = "Nicht angemeldet";
        OnPropertyChanged(nameof(DisplayName));
    }

    /// <summary>
    /// Cancels pending work on the page being left, expands and highlights the target's group, then
    /// starts a manual refresh without awaiting it. Choosing the page that is already shown cancels
    /// its pending work and refreshes it again.
    /// </summary>
    private void Navigate(NavigationItem? item)
    {
        if (item is null)
        {
            return;
        }

        if (CurrentPage is ICancelablePage cancelable)
            cancelable.CancelPending();
        ExpandNavigationGroup(item.Page);
        CurrentPage = item.Page;
        _ = RefreshPageAsync(item.Page, automatic: false);
    }

    private async Task OpenNotificationsAsync()
    {
        if (CurrentPage is ICancelablePage cancelable)
            cancelable.CancelPending();
        ExpandNavigationGroup(Notifications);
        CurrentPage = Notifications;
        await RefreshPageAsync(Notifications, automatic: false);
    }

    /// <summary>
    /// Flips the state first so the sidebar reacts at once. If saving the preference fails, the old
    /// state is restored and the exception is passed on to the command.
    /// </summary>
    private async Task ToggleSidebarAsync()
    {
        var previous = IsSidebarCollapsed;
        IsSidebarCollapsed = !previous;
        try
        {
            await _settings.UpdateAsync(current => current with
            {
                SidebarCollapsed = IsSidebarCollapsed
            });
        }
        catch
        {
            IsSidebarCollapsed = previous;
            throw;
        }
    }

    /// <summary>
    /// Marks an unread notification as read and lowers the badge locally, never below 0. A failure
    /// there does not stop navigation. If opening the target throws, the notifications page is
    /// shown instead.
    /// </summary>
    public async Task OpenDesktopNotificationAsync(NotificationListItem notification)
    {
        if (notification.IsUnread)
        {
            try
            {
                await _api.PatchAsync($"notifications/{Uri.EscapeDataString(notification.Id)}/read");
                SetUnreadNotifications(Math.Max(0, UnreadNotifications - 1));
            }
            catch
            {
                // The associated page can still be opened. The next polling cycle reconciles the count.
            }
        }

        try
        {
            await OpenNotificationTargetAsync(notification);
        }
        catch
        {
            await OpenNotificationsAsync();
        }
    }

    /// <summary>
    /// A notification tied to a job opens that job directly, switching to its company first if that
    /// company is in Companies and not already selected. Otherwise the action URL picks a page, and
    /// anything unknown falls back to the notifications page.
    /// </summary>
    private async Task OpenNotificationTargetAsync(NotificationListItem notification)
    {
        if (!string.IsNullOrWhiteSpace(notification.JobId))
        {
            if (!string.IsNullOrWhiteSpace(notification.CompanyId))
            {
                var company = Companies.FirstOrDefault(candidate => candidate.Id == notification.CompanyId);
                if (company is not null && company.Id != SelectedCompany?.Id)
                {
                    // Writes the backing field instead of using the setter, which would start an
                    // unawaited refresh of the page being left and an unawaited save. Here the
                    // save is awaited, and only the jobs page is loaded.
                    _selectedCompany = company;
                    _companyContext.Selected = company;
                    OnPropertyChanged(nameof(SelectedCompany));
                    await PersistCompanySelectionAsync(company);
                }
            }

            if (CurrentPage is ICancelablePage previousCancelable)
                previousCancelable.CancelPending();
            ExpandNavigationGroup(Jobs);
            CurrentPage = Jobs;
            await Jobs.OpenJobAsync(notification.JobId);
            // Opening the job counts as a refresh, so the jobs page's auto-refresh countdown
            // restarts from now.
            MarkPageRefreshed(Jobs);
            return;
        }

        // Strips the query and fragment, then slashes at both ends. For example, /jobs/?tab=1
        // becomes jobs. A deeper path such as /jobs/123 becomes jobs/123, matches no case, and
        // maps to notifications, as does a null ActionUrl.
        var destination = (notification.ActionUrl?.Split(['?', '#'])[0].Trim('/')) switch
        {
            "jobs" => "jobs",
            "contracts" => "contracts",
            "dispatch" => "dispatch",
            "applications" => "applications",
            "company" => "company",
            "career" => "career",
            "events" => "events",
            "workshop" => "workshop",
            "news" => "news",
            "diagnostics" => "diagnostics",
            _ => "notifications"
        };
        // Every destination produced by the switch is a key in Navigation, so First finds a match.
        var item = Navigation.First(item => item.Key == destination);
        if (CurrentPage is ICancelablePage cancelable)
            cancelable.CancelPending();
        ExpandNavigationGroup(item.Page);
        CurrentPage = item.Page;
        await RefreshPageAsync(item.Page, automatic: false);
    }

    /// <summary>
    /// Pages are compared by reference. Because the constructor ensures each item sits in exactly
    /// one group, at most one group matches.
    /// </summary>
    private void ExpandNavigationGroup(PageViewModel page)
    {
        if (
            NavigationGroups.FirstOrDefault(group =>
                group.Items.Any(item => ReferenceEquals(item.Page, page))) is { } matchingGroup)
        {
            matchingGroup.IsExpanded = true;
        }
    }

    /// <summary>
    /// Exactly the group holding the page is marked active and all others are cleared; a null page
    /// clears every group.
    /// </summary>
    private void UpdateActiveNavigationGroup(PageViewModel? page)
    {
        foreach (var group in NavigationGroups)
        {
            group.IsActive = page is not null && group.Items.Any(item => ReferenceEquals(item.Page, page));
        }
    }

    /// <summary>
    /// Saves the keys of every group that is currently expanded, not just the group that changed,
    /// so the stored list always mirrors the whole sidebar.
    /// </summary>
    private async void OnNavigationGroupExpansionChanged(NavigationGroup _)
    {
        try
        {
            var expandedGroups = NavigationGroups
                .Where(group => group.IsExpanded)
                .Select(group => group.Key)
                .ToArray();
            await _settings.UpdateAsync(current => current with
            {
                ExpandedSidebarGroups = expandedGroups
            });
        }
        catch
        {
            // The sidebar state remains usable even if the preference cannot be persisted.
        }
    }

    private async void OnStatusTimerTick(object? sender, EventArgs e)
    {
        if (_isStatusRefreshRunning)
        {
            return;
        }

        _isStatusRefreshRunning = true;
        try
        {
            // Game detection runs synchronously on the UI thread; only the outbox count is
            // awaited.
            GameStatus = _games.Detect()?.Name ?? "Kein Spiel";
            PendingEvents = await _outbox.CountAsync();
        }
        catch
        {
            // Statusaktualisierung darf die Shell nicht beenden.
        }
        finally
        {
            _isStatusRefreshRunning = false;
        }
    }

    private async void OnNotificationTimerTick(object? sender, EventArgs e)
    {
        try
        {
            await RefreshUnreadNotificationsAsync();
        }
        catch
        {
            // Meldungen bleiben offline oder bei Serverfehlern unverändert.
        }
    }

    /// <summary>
    /// The status is updated first on every tick, so the countdown moves each second even when no
    /// refresh is due. A refresh is skipped for manual-only pages, while one is already running,
    /// before the due time, or while a pause reason applies.
    /// </summary>
    private async void OnAutoRefreshTick(object? sender, EventArgs e)
    {
        UpdateAutoRefreshStatus();

        var page = CurrentPage;
        var interval = page is null ? null : AutoRefreshPolicy.GetInterval(page);
        if (
            page is null ||
            interval is null ||
            _isAutoRefreshRunning ||
            DateTimeOffset.UtcNow < _nextAutoRefreshAt ||
            GetAutoRefreshPauseReason(page, interval) is not null)
        {
            return;
        }

        _isAutoRefreshRunning = true;
        UpdateAutoRefreshStatus();
        try
        {
            await RefreshPageAsync(page, automatic: true);
        }
        catch
        {
            // On failure, MarkPageRefreshed has not run, so the due time would still be in the
            // past and the tick one second later would retry. This pushes it one interval out, but
            // only if the user is still on the page that failed. If the user has moved on, the new
            // page's schedule already stands.
            if (ReferenceEquals(CurrentPage, page))
            {
                _nextAutoRefreshAt = DateTimeOffset.UtcNow + interval.Value;
                AutoRefreshStatus = "AUTO · VERZÖGERT";
                AutoRefreshDetail = "Nächster Versuch erfolgt automatisch";
                AutoRefreshColor = "#F4A62A";
            }
        }
        finally
        {
            _isAutoRefreshRunning = false;
            UpdateAutoRefreshStatus();
        }
    }

    /// <summary>
    /// A page reporting IsBusy is left alone, so overlapping triggers collapse into the run already
    /// in progress. The lighter AutoRefreshAsync path is used only for automatic refreshes of pages
    /// that implement it. An exception skips MarkPageRefreshed and reaches the caller.
    /// </summary>
    private async Task RefreshPageAsync(PageViewModel page, bool automatic)
    {
        if (page.IsBusy)
        {
            return;
        }

        if (automatic && page is IAutoRefreshPage autoRefreshPage)
            await autoRefreshPage.AutoRefreshAsync();
        else
            await page.RefreshAsync();
        MarkPageRefreshed(page);
    }

    /// <summary>
    /// Records the time for every page, but moves the countdown only when the page is the current
    /// one, so a late refresh of a page the user has left cannot shift the visible schedule.
    /// Example: with a 30-second interval, a refresh that finishes at 12:00:00 makes the next one
    /// due at 12:00:30.
    /// </summary>
    private void MarkPageRefreshed(PageViewModel page)
    {
        var now = DateTimeOffset.UtcNow;
        _lastRefreshByPage[page] = now;
        if (ReferenceEquals(CurrentPage, page) &&
            AutoRefreshPolicy.GetInterval(page) is { } interval)
        {
            _nextAutoRefreshAt = now + interval;
        }
        UpdateAutoRefreshStatus();
    }

    /// <summary>
    /// After a page switch, the first automatic refresh waits one full interval, since navigation
    /// already starts a manual refresh. Manual-only pages get a due time of now, and the tick
    /// ignores them anyway.
    /// </summary>
    private void ScheduleAutoRefresh(PageViewModel? page)
    {
        _nextAutoRefreshAt = DateTimeOffset.UtcNow + (page is null
            ? TimeSpan.Zero
            : AutoRefreshPolicy.GetInterval(page) ?? TimeSpan.Zero);
        UpdateAutoRefreshStatus();
    }

    /// <summary>
    /// Checks in order: manual-only page, refresh in progress, pause reason, and finally the
    /// countdown. The first case that applies sets all three display properties and returns.
    /// </summary>
    private void UpdateAutoRefreshStatus()
    {
        var page = CurrentPage;
        var interval = page is null ? null : AutoRefreshPolicy.GetInterval(page);
        if (page is null || interval is null)
        {
            AutoRefreshStatus = "AUTO · MANUELL";
            AutoRefreshDetail = "Dieser Bereich verändert Eingaben und wird nur manuell aktualisiert";
            AutoRefreshColor = "#6F757E";
            return;
        }

        if (_isAutoRefreshRunning)
        {
            AutoRefreshStatus = "AUTO · AKTUALISIERT";
            AutoRefreshDetail = "Neue Daten werden geladen";
            AutoRefreshColor = "#E31B2B";
            return;
        }

        var pauseReason = GetAutoRefreshPauseReason(page, interval);
        if (pauseReason is not null)
        {
            AutoRefreshStatus = "AUTO · PAUSE";
            AutoRefreshDetail = pauseReason;
            AutoRefreshColor = "#F4A62A";
            return;
        }

        // Rounded up and clamped at 0. For example, 2.1 seconds left shows 3s, and a due time in
        // the past shows the ready text.
        var remaining = (int)Math.Max(0, Math.Ceiling((_nextAutoRefreshAt - DateTimeOffset.UtcNow).TotalSeconds));
        AutoRefreshStatus = remaining > 0 ? $"AUTO · {remaining}s" : "AUTO · BEREIT";
        var last = _lastRefreshByPage.TryGetValue(page, out var lastRefresh)
            ? $"Zuletzt {lastRefresh.ToLocalTime():HH:mm:ss}"
            : "Noch nicht automatisch aktualisiert";
        // The interval is shown in whole seconds, for example 30s for a 30-second policy.
        AutoRefreshDetail = $"{last} · Intervall {interval.Value.TotalSeconds:N0}s";
        AutoRefreshColor = "#42D77D";
    }

    /// <summary>
    /// Returns null when an automatic refresh may run, and otherwise a text that names the first
    /// reason found. Rejected cases are: no interval, not signed in or still initializing, page
    /// busy, main window missing, hidden, minimized or not active, and keyboard focus on an input
    /// control.
    /// </summary>
    private string? GetAutoRefreshPauseReason(PageViewModel page, TimeSpan? interval)
    {
        if (interval is null)
        {
            return "Dieser Bereich wird nur manuell aktualisiert";
        }

        if (!IsAuthenticated || IsInitializing)
        {
            return "Warte auf eine aktive Anmeldung";
        }

        if (page.IsBusy)
        {
            return "Die Seite wird bereits aktualisiert";
        }

        var window = System.Windows.Application.Current?.MainWindow;
        if (window is null || !window.IsVisible || window.WindowState == System.Windows.WindowState.Minimized || !window.IsActive)
        {
            return "Pausiert, solange das Programm im Hintergrund ist";
        }

        // Holds the refresh while an editing control has focus, so loaded data does not replace
        // what the user is typing or choosing. The base classes also cover derived controls such
        // as combo boxes, list boxes and check boxes.
        return System.Windows.Input.Keyboard.FocusedElement is
            System.Windows.Controls.Primitives.TextBoxBase or
            System.Windows.Controls.PasswordBox or
            System.Windows.Controls.Primitives.Selector or
            System.Windows.Controls.DatePicker or
            System.Windows.Controls.Primitives.ToggleButton or
            System.Windows.Controls.Slider
                ? "Eingabe geschützt · Aktualisierung wartet"
                : null;
    }

    /// <summary>
    /// Both requests run in parallel. The badge uses the separate unread-count endpoint, not a
    /// count of the returned list. After the baseline, notifications are checked oldest first, and
    /// every new id is recorded even when it raises no popup, because Add runs before the other
    /// conditions. A failed baseline poll leaves the flag false, so the next successful poll sets
    /// it.
    /// </summary>
    private async Task RefreshUnreadNotificationsAsync()
    {
        if (!IsAuthenticated || _isNotificationRefreshRunning)
        {
            return;
        }

        _isNotificationRefreshRunning = true;
        try
        {
            var notificationsTask = _api.GetAsync<IReadOnlyList<NotificationListItem>>("notifications");
            var countTask = _api.GetAsync<NotificationUnreadCount>("notifications/unread-count");
            await Task.WhenAll(notificationsTask, countTask);
            var notifications = await notificationsTask;
            SetUnreadNotifications((await countTask).Unread);

            if (!_notificationBaselineLoaded)
            {
                foreach (var notification in notifications)
                    _knownNotificationIds.Add(notification.Id);
                _notificationBaselineLoaded = true;
                return;
            }

            foreach (var notification in notifications.OrderBy(item => item.CreatedAt))
            {
                if (_knownNotificationIds.Add(notification.Id) &&
                    notification.IsUnread &&
                    DesktopNotificationPolicy.ShouldShow(_settings.Current, notification, DateTimeOffset.Now))
                {
                    DesktopNotificationRequested?.Invoke(notification);
                }
            }
        }
        catch
        {
            // Polling must not interrupt the desktop workflow offline or while the API is unavailable.
        }
        finally
        {
            _isNotificationRefreshRunning = false;
        }
    }

    /// <summary>
    /// Clamps negative values to 0. The notifications page also calls it through the callback
    /// passed in the constructor.
    /// </summary>
    private void SetUnreadNotifications(int count)
    {
        UnreadNotifications = Math.Max(0, count);
    }

    /// <summary>
    /// Ignores an empty error. The same error text raises at most one alert per 15 minutes, while a
    /// different text alerts at once. Example: an error at 10:00 alerts, the same error at 10:10 is
    /// suppressed, and at 10:16 it alerts again. The throttle state is updated even when no
    /// dispatcher exists and nothing is shown.
    /// </summary>
    private void OnTelemetryStatusChanged(object? sender, EventArgs eventArgs)
    {
        var error = _telemetry.Status.LastError;
        if (string.IsNullOrWhiteSpace(error))
        {
            return;
        }

        var now = DateTimeOffset.Now;
        if (
            string.Equals(error, _lastLocalTelemetryError, StringComparison.Ordinal) &&
            now - _lastLocalTelemetryAlertAt < TimeSpan.FromMinutes(15))
        {
            return;
        }

        _lastLocalTelemetryError = error;
        _lastLocalTelemetryAlertAt = now;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        dispatcher.BeginInvoke(new Action(() =>
        {
            // A fresh GUID gives each alert a unique id. The /diagnostics action URL maps to the
            // diagnostics page when the alert is opened. These local alerts are not added to
            // _knownNotificationIds.
            var notification = new NotificationListItem(
                $"local-telemetry-{Guid.NewGuid():N}",
                "TELEMETRY_ERROR",
                "Telemetrie benötigt Aufmerksamkeit",
                "Daten konnten nicht verarbeitet oder übertragen werden. Öffne die Systemdiagnose für Details.",
                "/diagnostics",
                null,
                now,
                now);
            if (DesktopNotificationPolicy.ShouldShow(_settings.Current, notification, now))
            {
                DesktopNotificationRequested?.Invoke(notification);
            }
        }));
    }

    private Task RefreshCurrentAsync() =>
        CurrentPage is null
            ? Task.CompletedTask
            : RefreshPageAsync(CurrentPage, automatic: false);

    /// <summary>
    /// Trims the URL and ensures a trailing slash; for example, a value ending in /api is saved
    /// ending in /api/. The property is updated only after the save succeeds. If saving throws, the
    /// field keeps the raw text and the caller's catch reports the error.
    /// </summary>
    private async Task SaveApiBaseUrlAsync()
    {
        var normalizedUrl = ApiBaseUrl.Trim();
        if (!normalizedUrl.EndsWith('/'))
        {
            normalizedUrl += "/";
        }

        await _settings.UpdateAsync(current => current with
        {
            ApiBaseUrl = normalizedUrl
        });
        ApiBaseUrl = normalizedUrl;
    }

    /// <summary>
    /// A null company stores a null id, which LoadCompaniesAsync then treats as no stored choice.
    /// </summary>
    private Task PersistCompanySelectionAsync(CompanySummary? company) =>
        _settings.UpdateAsync(current => current with
        {
            SelectedCompanyId = company?.Id
        });

    /// <summary>
    /// Gives the version check 5 seconds. Any failure, including the timeout, only sets a
    /// not-detected status, so callers never see an exception from here.
    /// </summary>
    private async Task RefreshApiVersionAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var version = await _updates.GetApiCompatibilityAsync(timeout.Token);
            VersionStatus = $"Windows Client {AppInfo.CurrentVersion} · API {version.ApiVersion}";
        }
        catch
        {
            VersionStatus = $"Windows Client {AppInfo.CurrentVersion} · API nicht erkannt";
        }
    }

    /// <summary>
    /// Returns the items in Navigation's order, not in the order of the arguments. Unknown keys are
    /// dropped silently and repeated keys collapse, which is why the constructor checks the totals.
    /// </summary>
    private IReadOnlyList<NavigationItem> ItemsFor(params string[] keys)
    {
        var keySet = keys.ToHashSet(StringComparer.Ordinal);
        return Navigation.Where(item => keySet.Contains(item.Key)).ToArray();
    }
}
