/*
 * Refreshes the start page in one RunAsync pass: outbox count, local game status, the selected
 * company's job and member counts, TruckersMP server data, and then the company's next convoy
 * event. The server call is wrapped so that a DesktopApiException there marks the data stale
 * instead of ending the pass, while the event request that follows is not wrapped. Without a
 * selected company the counts drop to zero, the event fields show a hint and the event request is
 * skipped.
 */
using System.Collections.ObjectModel;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class DashboardPageViewModel : PageViewModel
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _companyContext;
    private readonly OfflineEventStore _outbox;
    private readonly GameDetectionService _games;
    private readonly TelemetryCoordinator _telemetry;
    private int _onlinePlayers;
    private int _companyJobs;
    private int _companyMembers;
    private int _pendingUploads;
    private bool _externalDataStale;
    private string _gameStatus = "—";
    /// <summary>
    /// Initial texts shown before the first refresh; they match the fallbacks used when no upcoming
    /// event is found.
    /// </summary>
    private string _nextEventName = "Kein Firmenkonvoi geplant";
    private string _nextEventSchedule = "Noch kein Termin";
    private string _nextEventRoute = "In der Konvoizentrale kann ein Termin erstellt werden.";
    private string _truckersMpStatus = "TruckersMP-Serverdaten werden geladen …";

    public DashboardPageViewModel(DesktopApiClient api, CompanyContext companyContext, OfflineEventStore outbox, GameDetectionService games, TelemetryCoordinator telemetry) : base("Übersicht", "Live-Status deiner Spedition und der verbundenen Dienste")
    {
        _api = api;
        _companyContext = companyContext;
        _outbox = outbox;
        _games = games;
        _telemetry = telemetry;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
    }

    public ObservableCollection<TruckersMpServer> Servers { get; } = [];
    public int OnlinePlayers { get => _onlinePlayers; private set => SetProperty(ref _onlinePlayers, value); }
    public int CompanyJobs { get => _companyJobs; private set => SetProperty(ref _companyJobs, value); }
    public int CompanyMembers { get => _companyMembers; private set => SetProperty(ref _companyMembers, value); }
    public int PendingUploads { get => _pendingUploads; private set => SetProperty(ref _pendingUploads, value); }
    public string GameStatus { get => _gameStatus; private set => SetProperty(ref _gameStatus, value); }
    public bool ExternalDataStale { get => _externalDataStale; private set => SetProperty(ref _externalDataStale, value); }
    public string NextEventName { get => _nextEventName; private set => SetProperty(ref _nextEventName, value); }
    public string NextEventSchedule { get => _nextEventSchedule; private set => SetProperty(ref _nextEventSchedule, value); }
    public string NextEventRoute { get => _nextEventRoute; private set => SetProperty(ref _nextEventRoute, value); }
    public string TruckersMpStatus { get => _truckersMpStatus; private set => SetProperty(ref _truckersMpStatus, value); }
    public AsyncRelayCommand RefreshCommand { get; }

    public override Task RefreshAsync()
    {
        return RunAsync(async () =>
        {
            // Number of entries still waiting in the offline outbox.
            PendingUploads = await _outbox.CountAsync();
            GameStatus = DetectGameStatus();
            var company = _companyContext.Selected;
            if (company is not null)
            {
                // Counts are read from the already selected company object, not from a separate
                // request.
                CompanyJobs = company.Count.Jobs;
                CompanyMembers = company.Count.Members;
            }
            else
            {
                CompanyJobs = 0;
                CompanyMembers = 0;
                // The event fields are set here because the event request further down needs a
                // company and is skipped.
                NextEventName = "Keine Firma ausgewählt";
                NextEventSchedule = "—";
                NextEventRoute = "Bitte zuerst eine aktive Firma auswählen.";
            }
            try
            {
                var servers = await _api.GetPublicAsync<TruckersMpServerResponse>("truckersmp/servers");
                // The list is replaced only once a response has arrived.
                Servers.Clear();
                // Lists the five online servers with the most players. For example, seven online
                // servers give a list of the top five, while OnlinePlayers below sums all seven.
                foreach (var server in servers.Data.Where(server => server.Online).OrderByDescending(server => server.Players).Take(5))
                {
                    Servers.Add(server);
                }
                OnlinePlayers = servers.Data.Where(server => server.Online).Sum(server => server.Players);
                ExternalDataStale = servers.Meta.Stale;
                // When the backend returns cached data, the status shows the local time at which
                // that data was fetched.
                TruckersMpStatus = servers.Meta.Stale
                    ? $"Zwischengespeicherter Stand von {servers.Meta.FetchedAt.ToLocalTime():HH:mm:ss}"
                    : null;
            }
            catch (DesktopApiException)
            {
                // Ein vorübergehender TruckersMP-Ausfall darf weder das
                // Dashboard noch ein schon angezeigtes Serverbild kippen.
                ExternalDataStale = true;
                TruckersMpStatus = Servers.Count > 0
                    ? "TruckersMP ist kurzzeitig nicht erreichbar · letzte Serverdaten bleiben sichtbar"
                    : "TruckersMP-Serverdaten sind kurzzeitig nicht erreichbar · neuer Versuch in 10 Sekunden";
            }
            if (company is not null)
            {
                // Takes the first local event, in the order the API returns them, that starts no
                // earlier than one hour ago, so a convoy that began within the last hour is still
                // shown.
                var nextEvent = (await _api.GetAsync<IReadOnlyList<EventListItem>>($"events?companyId={company.Id}"))
                    .FirstOrDefault(item => item.IsLocal && item.StartsAt >= DateTimeOffset.Now.AddHours(-1));
                NextEventName = nextEvent?.Name ?? "Kein Firmenkonvoi geplant";
                NextEventSchedule = nextEvent?.StartsAt.ToLocalTime().ToString("dd.MM.yyyy · HH:mm") ?? "Noch kein Termin";
                NextEventRoute = nextEvent?.Route ?? "In der Konvoizentrale kann ein Termin erstellt werden.";
            }
        });
    }

    private string DetectGameStatus()
    {
        // A detected game process takes precedence over telemetry data.
        var detected = _games.Detect();
        if (detected is not null)
        {
            return detected.Name;
        }

        // A null snapshot or an unknown game falls through to the last two arms, so a connected
        // pipe alone still reports telemetry as connected.
        return _telemetry.CurrentSnapshot?.Game switch
        {
            "ETS2" => "Euro Truck Simulator 2 · Telemetrie aktiv",
            "ATS" => "American Truck Simulator · Telemetrie aktiv",
            _ when _telemetry.Status.PipeConnected => "ETS2/ATS · Telemetrie verbunden",
            _ => "Kein Spiel erkannt"
        };
    }
}
