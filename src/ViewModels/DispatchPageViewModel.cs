/*
 * Runs a dispatch board page: it loads the board for the selected company, lets the user pick a
 * card, and copies that card's driver, vehicle, trailer, schedule, note and priority into editable
 * fields. Saving sends those fields as a plan update, and linking attaches a free-drive card's job
 * to one of the selected driver's link targets; each action then reloads the board. Every load
 * cancels the previous one, and only the newest load clears the busy state. On auto-refresh the
 * card is found again by Id; otherwise the first card of the four active lanes is chosen.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;
using System.Text.Json;

namespace Pelretia.Telemetry.ViewModels;

public sealed class DispatchPageViewModel : PageViewModel, ICancelablePage, IAutoRefreshPage
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _company;
    /// <summary>
    /// Token source of the load in flight. Each refresh replaces it, and only the load that created
    /// it sets it back to null.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    private DispatchBoard? _board;
    private DispatchCard? _selectedCard;
    private DispatchResourceOption? _selectedDriver;
    private DispatchResourceOption? _selectedVehicle;
    private DispatchResourceOption? _selectedTrailer;
    private DispatchResourceOption? _selectedLinkTarget;
    private bool _assignVehicle;
    private bool _assignTrailer;
    private DateTime? _plannedStartDate;
    /// <summary>
    /// Default shown before any card is selected; SelectCard overwrites both time texts.
    /// </summary>
    private string _plannedStartTime = "08:00";
    private DateTime? _plannedDueDate;
    private string _plannedDueTime = "18:00";
    /// <summary>
    /// Not range-checked here; it is clamped only when sent, so 150 goes out as 100 and -5 as 0.
    /// </summary>
    private int _priority;
    private string _dispatcherNote = string.Empty;
    private string? _successMessage;

    /// <summary>
    /// Rebuilt on every selection with only the targets whose MemberId equals the selected card's
    /// driver Id.
    /// </summary>
    public ObservableCollection<DispatchResourceOption> LinkTargets { get; } = [];

    public DispatchPageViewModel(DesktopApiClient api, CompanyContext company)
        : base("Dispositionszentrale", "Aufträge, Fahrer und Fuhrpark in einem gemeinsamen Live-Einsatzplan")
    {
        _api = api;
        _company = company;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        SavePlanCommand = new AsyncRelayCommand(SavePlanAsync, CanSavePlan);
        LinkJobCommand = new AsyncRelayCommand(LinkJobAsync, CanLinkJob);
        SelectCardCommand = new RelayCommand<DispatchCard>(SelectCard);
    }

    public DispatchBoard? Board
    {
        get => _board;
        private set
        {
            // CanManage and CanPlanSelected derive from the board, so they and both commands are
            // re-evaluated, but only when the board object really changed.
            if (!SetProperty(ref _board, value)) return;
            OnPropertyChanged(nameof(CanManage));
            OnPropertyChanged(nameof(CanPlanSelected));
            SavePlanCommand.RaiseCanExecuteChanged();
            LinkJobCommand.RaiseCanExecuteChanged();
        }
    }

    public DispatchCard? SelectedCard
    {
        get => _selectedCard;
        private set
        {
            // Both commands test the card's kind and ids, so each new selection re-evaluates them.
            if (!SetProperty(ref _selectedCard, value)) return;
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(IsFreeDriveSelected));
            OnPropertyChanged(nameof(CanPlanSelected));
            SavePlanCommand.RaiseCanExecuteChanged();
            LinkJobCommand.RaiseCanExecuteChanged();
        }
    }

    public DispatchResourceOption? SelectedDriver
    {
        get => _selectedDriver;
        set
        {
            // The driver is the only resource that CanSavePlan checks, so vehicle and trailer
            // setters do not re-evaluate the command.
            if (SetProperty(ref _selectedDriver, value))
                SavePlanCommand.RaiseCanExecuteChanged();
        }
    }

    public DispatchResourceOption? SelectedVehicle
    {
        get => _selectedVehicle;
        set => SetProperty(ref _selectedVehicle, value);
    }

    public DispatchResourceOption? SelectedTrailer
    {
        get => _selectedTrailer;
        set => SetProperty(ref _selectedTrailer, value);
    }

    public DispatchResourceOption? SelectedLinkTarget
    {
        get => _selectedLinkTarget;
        set
        {
            if (SetProperty(ref _selectedLinkTarget, value))
                LinkJobCommand.RaiseCanExecuteChanged();
        }
    }

    public bool AssignVehicle
    {
        get => _assignVehicle;
        set => SetProperty(ref _assignVehicle, value);
    }

    public bool AssignTrailer
    {
        get => _assignTrailer;
        set => SetProperty(ref _assignTrailer, value);
    }

    public DateTime? PlannedStartDate
    {
        get => _plannedStartDate;
        set => SetProperty(ref _plannedStartDate, value);
    }

    public DateTime? PlannedDueDate
    {
        get => _plannedDueDate;
        set => SetProperty(ref _plannedDueDate, value);
    }

    public string PlannedStartTime
    {
        get => _plannedStartTime;
        set => SetProperty(ref _plannedStartTime, value);
    }

    public string PlannedDueTime
    {
        get => _plannedDueTime;
        set => SetProperty(ref _plannedDueTime, value);
    }

    public string DispatcherNote
    {
        get => _dispatcherNote;
        set => SetProperty(ref _dispatcherNote, value);
    }

    public int Priority
    {
        get => _priority;
        set => SetProperty(ref _priority, value);
    }

    public string? SuccessMessage
    {
        get => _successMessage;
        private set => SetProperty(ref _successMessage, value);
    }

    public bool HasSelection => SelectedCard is not null;
    public bool CanManage => Board?.CanManage == true;
    public bool IsFreeDriveSelected => SelectedCard?.IsFreeDrive == true;
    /// <summary>
    /// The property pattern fails on null, so this is false with no card as well as for free
    /// drives.
    /// </summary>
    public bool CanPlanSelected => CanManage && SelectedCard is { IsFreeDrive: false };

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SavePlanCommand { get; }
    public AsyncRelayCommand LinkJobCommand { get; }
    public RelayCommand<DispatchCard> SelectCardCommand { get; }

    public override Task RefreshAsync()
    {
        return RefreshAsync(preserveSelection: false);
    }

    /// <summary>
    /// Auto-refresh keeps the current card selected, unlike a manual refresh.
    /// </summary>
    public TimeSpan AutoRefreshInterval => TimeSpan.FromSeconds(10);

    public Task AutoRefreshAsync()
    {
        return RefreshAsync(preserveSelection: true);
    }

    public void CancelPending()
    {
        // Only signals the token; the running load ends in the cancellation catch and leaves the
        // fields as they were.
        _loadCancellation?.Cancel();
    }

    private async Task RefreshAsync(bool preserveSelection)
    {
        CancelPending();
        var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // A manual refresh drops the selection so that the first-card fallback below chooses
            // again.
            if (!preserveSelection)
                SelectedCard = null;
            var company = _company.Selected;
            // Without a company the board is cleared; finally still resets the busy state.
            if (company is null)
            {
                Board = null;
                SelectedCard = null;
                return;
            }

            // The Id is taken before the board is replaced, because the new board holds new card
            // objects that can only be matched by Id.
            var selectedId = preserveSelection ? SelectedCard?.Id : null;
            Board = await _api.GetAsync<DispatchBoard>(
                $"dispatch/board?companyId={Uri.EscapeDataString(company.Id)}",
                cancellation.Token);
            if (selectedId is not null)
            {
                // AllCards includes the Completed lane, so a card that has just finished stays
                // selected; if it is gone entirely, the selection is cleared and the fallback
                // runs.
                var refreshed = AllCards(Board).FirstOrDefault(card => card.Id == selectedId);
                if (refreshed is not null)
                    SelectCard(refreshed);
                else
                    SelectedCard = null;
            }
            // The fallback skips Completed; if all four active lanes are empty, nothing is
            // selected.
            if (SelectedCard is null)
            {
                var firstCard = Board.Lanes.Attention
                    .Concat(Board.Lanes.Underway)
                    .Concat(Board.Lanes.Ready)
                    .Concat(Board.Lanes.Planned)
                    .FirstOrDefault();
                if (firstCard is not null)
                    SelectCard(firstCard);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // When the request fails, Board keeps its earlier value and only the message changes.
            ErrorMessage = ex.Message;
        }
        finally
        {
            // A newer refresh may already own _loadCancellation; the check keeps an older,
            // cancelled load from ending the newer load's busy state.
            if (ReferenceEquals(_loadCancellation, cancellation))
            {
                _loadCancellation = null;
                IsBusy = false;
                // The commands read IsBusy, so they are re-evaluated once it is cleared.
                SavePlanCommand.RaiseCanExecuteChanged();
                LinkJobCommand.RaiseCanExecuteChanged();
            }
            // Each load disposes its own source whether it finished, failed or was cancelled.
            cancellation.Dispose();
        }
    }

    private void SelectCard(DispatchCard? card)
    {
        if (card is null)
            return;
        SelectedCard = card;
        // Options are matched by Id; if none matches, the field becomes null, and a null driver
        // disables saving.
        SelectedDriver = Board?.Resources.Drivers.FirstOrDefault(driver => driver.Id == card.Driver?.Id);
        SelectedVehicle = Board?.Resources.Vehicles.FirstOrDefault(vehicle => vehicle.Id == card.Vehicle?.Id);
        SelectedTrailer = Board?.Resources.Trailers.FirstOrDefault(trailer => trailer.Id == card.Trailer?.Id);
        AssignVehicle = card.Vehicle is not null;
        AssignTrailer = card.Trailer is not null;
        // LocalDateTime shows the user's clock, e.g. 06:30 UTC on a UTC+2 machine fills the date
        // and the text "08:30".
        PlannedStartDate = card.PlannedStartAt.LocalDateTime.Date;
        PlannedDueDate = card.PlannedDueAt.LocalDateTime.Date;
        PlannedStartTime = card.PlannedStartAt.LocalDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
        PlannedDueTime = card.PlannedDueAt.LocalDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
        DispatcherNote = card.DispatcherNote ?? string.Empty;
        Priority = card.Priority;
        // Cleared first so that targets of a previously selected driver do not remain.
        LinkTargets.Clear();
        foreach (var target in Board?.Resources.LinkTargets ?? Array.Empty<DispatchResourceOption>())
            if (target.MemberId == card.Driver?.Id)
                LinkTargets.Add(target);
        SelectedLinkTarget = LinkTargets.FirstOrDefault();
        // Cleared on every selection, which is why SavePlanAsync sets its message only after the
        // refresh that reselects the card.
        SuccessMessage = null;
        SavePlanCommand.RaiseCanExecuteChanged();
        LinkJobCommand.RaiseCanExecuteChanged();
    }

    private bool CanSavePlan()
    {
        // Saving needs a non-free-drive card with a contract, a driver, manage rights and no load
        // in progress.
        return CanManage && SelectedCard is { IsFreeDrive: false, ContractId: not null }
            && SelectedDriver is not null
            && !IsBusy;
    }

    private Task SavePlanAsync()
    {
        return RunAsync(async () =>
        {
            // Checked again because the selection can change between the command's enabled check
            // and this run.
            if (SelectedCard is not { ContractId: not null } || SelectedDriver is null)
                return;
            // A missing date or a badly formatted time throws with the field name, and no request
            // is sent.
            DateTimeOffset start = ParseLocalSchedule(PlannedStartDate, PlannedStartTime, "Abfahrt");
            DateTimeOffset due = ParseLocalSchedule(PlannedDueDate, PlannedDueTime, "Lieferfrist");
            // Equal times are rejected too, so a start and due of 08:00 on the same day fail.
            if (due <= start)
                throw new InvalidOperationException("Die Lieferfrist muss nach der Abfahrt liegen.");
            // Vehicle and trailer go out as null when their boxes are unchecked, even if an option
            // is selected; times are sent as UTC round-trip strings, and a blank note is sent as
            // null.
            await _api.PatchAsync<JsonElement>(
                $"dispatch/contracts/{SelectedCard.ContractId}/plan",
                new
                {
                    assignmentId = SelectedCard.AssignmentId,
                    driverId = SelectedDriver.Id,
                    vehicleId = AssignVehicle ? SelectedVehicle?.Id : null,
                    trailerId = AssignTrailer ? SelectedTrailer?.Id : null,
                    plannedStartAt = start.ToUniversalTime().ToString("O"),
                    plannedDueAt = due.ToUniversalTime().ToString("O"),
                    dispatcherNote = string.IsNullOrWhiteSpace(DispatcherNote) ? null : DispatcherNote.Trim(),
                    priority = Math.Clamp(Priority, 0, 100)
                });
            // Keeps the saved card selected, so the fields show the values as the server stored
            // them.
            await RefreshAsync(true);
            SuccessMessage = "Einsatzplan wurde gespeichert und der Fahrer benachrichtigt.";
        });
    }

    private bool CanLinkJob()
    {
        // Linking applies only to free-drive cards that carry a job id, and it needs a link
        // target.
        return CanManage && SelectedCard is { IsFreeDrive: true, JobId: not null }
            && SelectedLinkTarget is not null
            && !IsBusy;
    }

    private Task LinkJobAsync()
    {
        return RunAsync(async () =>
        {
            if (SelectedCard is not { JobId: not null } || SelectedLinkTarget is null)
                return;
            await _api.PatchAsync<JsonElement>(
                $"dispatch/jobs/{SelectedCard.JobId}/link",
                new { assignmentId = SelectedLinkTarget.Id });
            // Refreshes without keeping the selection, so the first card of the active lanes is
            // selected afterwards.
            await RefreshAsync(false);
            SuccessMessage = "World-of-Trucks-Fahrt wurde mit dem PELRETIA-Auftrag verknüpft.";
        });
    }

    private static DateTimeOffset ParseLocalSchedule(DateTime? date, string timeText, string fieldName)
    {
        // The text is trimmed before parsing, so " 08:00 " is accepted; only hours and minutes are
        // read.
        if (!date.HasValue
            || !TimeSpan.TryParseExact(timeText.Trim(), @"hh\:mm",
                CultureInfo.InvariantCulture, out var time))
        {
            throw new InvalidOperationException($"{fieldName}: Bitte Datum und Uhrzeit im Format HH:mm eingeben.");
        }
        // The combined value is marked local, so the offset comes from the machine's time zone at
        // that date.
        var local = DateTime.SpecifyKind(date.Value.Date.Add(time), DateTimeKind.Local);
        return new DateTimeOffset(local);
    }

    private static IEnumerable<DispatchCard> AllCards(DispatchBoard board)
    {
        // Unlike the first-card fallback, this includes Completed, so a card stays selectable by
        // Id after it finishes.
        return board.Lanes.Attention
            .Concat(board.Lanes.Underway)
            .Concat(board.Lanes.Ready)
            .Concat(board.Lanes.Planned)
            .Concat(board.Lanes.Completed);
    }
}
