/*
 * Covers a company's convoys: the list, the selected convoy's detail and attendances, the driver's
 * reply, and creation of new convoys. LoadAsync fetches events and members in parallel and derives
 * CanManage from the user's roles. It then re-selects the previous convoy by id, or the first one,
 * and loads that convoy's detail. Replies and creation write to the API and then run LoadAsync
 * again, so the list, the selection and the detail reflect the saved state. LoadDetailAsync drops
 * any result that arrives for a convoy that is no longer selected.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

/// <summary>
/// The company's convoys: the list, one convoy's detail with its attendances, the driver's own
/// reply, and a form for managers to create a convoy.
/// </summary>
public sealed class EventsPageViewModel : PageViewModel
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _companyContext;
    private EventListItem? _selectedEvent;
    private EventDetail? _detail;
    private bool _canManage;
    private string? _successMessage;
    private string _newName = string.Empty;
    private string _newDescription = string.Empty;
    /// <summary>
    /// Form defaults: ETS2, one of the two Games, a start tomorrow at 20:00 and no participant
    /// limit.
    /// </summary>
    private string _newGame = "ETS2";
    private string _newServer = string.Empty;
    private string _newDeparture = string.Empty;
    private string _newDestination = string.Empty;
    private DateTime? _newStartDate = DateTime.Today.AddDays(1);
    private string _newStartTime = "20:00";
    private int _newMaximumParticipants;

    public ObservableCollection<EventListItem> Events { get; } = [];
    public ObservableCollection<EventAttendanceListItem> Attendances { get; } = [];
    public IReadOnlyList<string> Games { get; } = ["ETS2", "ATS"];

    public EventsPageViewModel(DesktopApiClient api, CompanyContext companyContext) : base("Konvois", "Konvois der Firma und Teilnahme")
    {
        _api = api;
        _companyContext = companyContext;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // A reply is possible until the convoy has been evaluated.
        ConfirmCommand = new AsyncRelayCommand(() => RespondAsync("CONFIRMED"), CanRespond);
        UnsureCommand = new AsyncRelayCommand(() => RespondAsync("UNSURE"), CanRespond);
        DeclineCommand = new AsyncRelayCommand(() => RespondAsync("DECLINED"), CanRespond);
        CreateCommand = new AsyncRelayCommand(CreateAsync, () => CanManage);
    }

    /// <summary>
    /// A new selection clears the old detail at once and loads its own; while the page is busy
    /// (a refresh re-selecting by id) the refresh loads the detail itself.
    /// </summary>
    public EventListItem? SelectedEvent
    {
        get => _selectedEvent;
        set
        {
            if (!SetProperty(ref _selectedEvent, value)) return;
            Detail = null;
            Attendances.Clear();
            ConfirmCommand.RaiseCanExecuteChanged();
            UnsureCommand.RaiseCanExecuteChanged();
            DeclineCommand.RaiseCanExecuteChanged();
            // A setter cannot await, so the load task is discarded and RunAsync handles it.
            if (value is not null) _ = RunAsync(LoadDetailAsync);
        }
    }

    public EventDetail? Detail { get => _detail; private set => SetProperty(ref _detail, value); }
    public bool CanManage { get => _canManage; private set { if (SetProperty(ref _canManage, value)) CreateCommand.RaiseCanExecuteChanged(); } }
    public string? SuccessMessage { get => _successMessage; private set => SetProperty(ref _successMessage, value); }
    public string NewName { get => _newName; set => SetProperty(ref _newName, value); }
    public string NewDescription { get => _newDescription; set => SetProperty(ref _newDescription, value); }
    public string NewGame { get => _newGame; set => SetProperty(ref _newGame, value); }
    public string NewServer { get => _newServer; set => SetProperty(ref _newServer, value); }
    public string NewDeparture { get => _newDeparture; set => SetProperty(ref _newDeparture, value); }
    public string NewDestination { get => _newDestination; set => SetProperty(ref _newDestination, value); }
    public DateTime? NewStartDate { get => _newStartDate; set => SetProperty(ref _newStartDate, value); }
    public string NewStartTime { get => _newStartTime; set => SetProperty(ref _newStartTime, value); }
    /// <summary>0 means no limit.</summary>
    public int NewMaximumParticipants { get => _newMaximumParticipants; set => SetProperty(ref _newMaximumParticipants, value); }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ConfirmCommand { get; }
    public AsyncRelayCommand UnsureCommand { get; }
    public AsyncRelayCommand DeclineCommand { get; }
    public AsyncRelayCommand CreateCommand { get; }

    public override Task RefreshAsync() => RunAsync(LoadAsync);

    private async Task LoadAsync()
    {
        var company = _companyContext.Selected;
        // Captured before the next lines, because setting SelectedEvent to null clears the
        // selection along with the detail and attendances.
        var selectedId = SelectedEvent?.Id;
        Events.Clear();
        SelectedEvent = null;
        if (company is null)
        {
            CanManage = false;
            return;
        }

        var companyId = Uri.EscapeDataString(company.Id);
        var eventsTask = _api.GetAsync<IReadOnlyList<EventListItem>>($"events?companyId={companyId}");
        var membersTask = _api.GetAsync<IReadOnlyList<CompanyMember>>($"companies/{companyId}/members");
        // Both requests run in parallel. If either one fails, the load throws after Events has
        // already been emptied.
        await Task.WhenAll(eventsTask, membersTask);
        foreach (var item in await eventsTask) Events.Add(item);
        // Managers are told by their own roles, as on the contracts page.
        CanManage = (await membersTask).Where(member => member.User.Id == _api.User?.Id).SelectMany(member => member.Roles)
            .Any(role => role.Role?.SystemKey is "OWNER" or "MANAGEMENT" or "DISPATCH");
        // Unlike the company page, DISPATCH also counts as managing here. Example: if the
        // previously selected convoy is gone the first one is picked; an empty list leaves no
        // selection and loads no detail.
        SelectedEvent = Events.FirstOrDefault(item => item.Id == selectedId) ?? Events.FirstOrDefault();
        if (SelectedEvent is not null) await LoadDetailAsync();
    }

    private async Task LoadDetailAsync()
    {
        var selected = SelectedEvent;
        if (selected is null) return;
        // The exact instance is captured. A reload creates new list items, so a reply for the old
        // instance is also dropped, even when the Id is the same.
        var detail = await _api.GetAsync<EventDetail>($"events/{Uri.EscapeDataString(selected.Id)}");
        // A reply that arrives after the user picked another convoy is dropped.
        if (!ReferenceEquals(selected, SelectedEvent)) return;
        Detail = detail;
        Attendances.Clear();
        // A null attendance list is treated as empty.
        foreach (var attendance in detail.Attendances ?? []) Attendances.Add(attendance);
    }

    /// <summary>
    /// True only for a non-null selection whose EvaluationCompletedAt is still null.
    /// </summary>
    private bool CanRespond() => SelectedEvent is { EvaluationCompletedAt: null };

    private Task RespondAsync(string status) => RunAsync(async () =>
    {
        if (SelectedEvent is null) return;
        // The body carries one of CONFIRMED, UNSURE or DECLINED, chosen by the command that ran.
        await _api.PutAsync<JsonElement>($"events/{Uri.EscapeDataString(SelectedEvent.Id)}/attendance", new { status });
        SuccessMessage = "Deine Rückmeldung wurde gespeichert.";
        // A full reload follows, re-selecting the same convoy by id so that its attendances show
        // the new reply.
        await LoadAsync();
    });

    private Task CreateAsync() => RunAsync(async () =>
    {
        var company = _companyContext.Selected;
        if (company is null) return;
        // The name is checked after trimming, so "A" or " A " is rejected.
        if (NewName.Trim().Length < 2)
            throw new InvalidOperationException("Bitte einen Namen für den Konvoi angeben.");
        // The time must match hours:minutes, parsed with the invariant culture; a missing date
        // fails the same check.
        if (NewStartDate is null || !TimeSpan.TryParseExact(NewStartTime.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out var time))
            throw new InvalidOperationException("Start: Bitte Datum und Uhrzeit im Format HH:mm eingeben.");
        // Zero passes, because it means no limit and is sent as null below.
        if (NewMaximumParticipants < 0)
            throw new InvalidOperationException("Die Teilnehmerzahl darf nicht negativ sein.");

        // The date and time are taken as local clock time and converted to UTC. Example: 20:00 in
        // a UTC+2 zone is sent as 18:00 with a +00:00 offset in round-trip format.
        var startsAt = new DateTimeOffset(DateTime.SpecifyKind(NewStartDate.Value.Date.Add(time), DateTimeKind.Local));
        await _api.PostAsync<JsonElement>($"events?companyId={Uri.EscapeDataString(company.Id)}", new
        {
            name = NewName.Trim(),
            description = Optional(NewDescription),
            game = NewGame,
            server = Optional(NewServer),
            departure = Optional(NewDeparture),
            destination = Optional(NewDestination),
            startsAt = startsAt.ToUniversalTime().ToString("O"),
            maximumParticipants = NewMaximumParticipants > 0 ? NewMaximumParticipants : (int?)null
        });
        // Only the text fields are reset; game, date, time and participant limit keep their values
        // for the next convoy. All of this happens only after the POST has succeeded.
        NewName = NewDescription = NewServer = NewDeparture = NewDestination = string.Empty;
        SuccessMessage = "Konvoi wurde angelegt.";
        await LoadAsync();
    });

    /// <summary>
    /// Whitespace-only input becomes null so the field is sent empty; anything else is trimmed.
    /// </summary>
    private static string? Optional(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
