/*
 * Runs a workshop page. It loads one company's workshop overview from the desktop API into
 * observable collections and selections, then creates or patches repair orders, maintenance
 * schedules and vehicle deadlines. Every write goes through RunAsync and then reloads with
 * LoadAsync(applyOrder: false), so the lists match the server while the order editor keeps what
 * was typed. Selections are kept by id across reloads. _suppressOrderApply stops the selection
 * setters from loading an order into the editor, or prefilling odometers, during a reload. The
 * CanManage flag from the server and the current selections decide whether each command can run,
 * so RaiseCommandStates must follow any change to them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed partial class WorkshopPageViewModel : PageViewModel, IAutoRefreshPage
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _companyContext;
    private WorkshopSummary? _summary;
    private WorkshopAssetOption? _selectedAsset;
    private WorkshopOrderItem? _selectedOrder;
    private WorkshopScheduleItem? _selectedSchedule;
    private WorkshopDeadlineItem? _selectedDeadline;
    private bool _canManage;
    private string _currency = "EUR";
    /// <summary>
    /// The editor defaults here match the values ResetOrderEditor restores, so a fresh page and a
    /// reset editor start the same way.
    /// </summary>
    private string _orderType = "DAMAGE";
    private string _orderPriority = "NORMAL";
    private string _orderTitle = string.Empty;
    private string _orderDescription = string.Empty;
    private string _workshopName = string.Empty;
    private decimal _orderOdometerKm;
    private decimal _estimatedCost;
    private decimal _actualCost;
    private bool _hasPlannedDate;
    private DateTime _plannedDate = DateTime.Today;
    private bool _hasDueDate;
    private DateTime _dueDate = DateTime.Today.AddDays(7);
    private string _scheduleTitle = string.Empty;
    /// <summary>
    /// The default next schedule date is six months ahead, which matches the default month
    /// interval.
    /// </summary>
    private decimal _scheduleIntervalKm = 25000;
    private int _scheduleIntervalMonths = 6;
    private DateTime _scheduleNextDate = DateTime.Today.AddMonths(6);
    private decimal _scheduleNextOdometerKm;
    private string _scheduleNotes = string.Empty;
    private string _deadlineType = "INSPECTION";
    private string _deadlineTitle = string.Empty;
    private DateTime _deadlineDate = DateTime.Today.AddMonths(1);
    private int _deadlineReminderDays = 30;
    private string _deadlineNotes = string.Empty;
    private string? _successMessage;
    /// <summary>
    /// This flag is true only while LoadAsync assigns SelectedAsset or SelectedOrder. It is reset
    /// in a finally block, so an exception thrown inside a setter cannot leave the prefill or apply
    /// blocked.
    /// </summary>
    private bool _suppressOrderApply;

    /// <summary>
    /// These collections are cleared and refilled in place by Replace, so bindings keep the same
    /// instances across reloads.
    /// </summary>
    public ObservableCollection<WorkshopAssetOption> Assets { get; } = new();
    public ObservableCollection<WorkshopOrderItem> Orders { get; } = new();
    public ObservableCollection<WorkshopScheduleItem> Schedules { get; } = new();
    public ObservableCollection<WorkshopDeadlineItem> Deadlines { get; } = new();
    public ObservableCollection<WorkshopCostLeaderItem> CostLeaders { get; } = new();

    /// <summary>
    /// The codes are what the API receives, and the second value is the German display text. Users
    /// without manage rights may submit only DAMAGE or REPAIR.
    /// </summary>
    public IReadOnlyList<WorkshopChoice> OrderTypes { get; } = new[]
    {
        new WorkshopChoice("DAMAGE", "Schaden"),
        new WorkshopChoice("REPAIR", "Reparatur"),
        new WorkshopChoice("MAINTENANCE", "Wartung"),
        new WorkshopChoice("INSPECTION", "Prüfung"),
        new WorkshopChoice("OTHER", "Sonstiges")
    };

    public IReadOnlyList<WorkshopChoice> Priorities { get; } = new[]
    {
        new WorkshopChoice("LOW", "Niedrig"),
        new WorkshopChoice("NORMAL", "Normal"),
        new WorkshopChoice("HIGH", "Hoch"),
        new WorkshopChoice("CRITICAL", "Kritisch")
    };

    public IReadOnlyList<WorkshopChoice> DeadlineTypes { get; } = new[]
    {
        new WorkshopChoice("INSPECTION", "TÜV / Prüfung"),
        new WorkshopChoice("INSURANCE", "Versicherung"),
        new WorkshopChoice("LEASING", "Leasing"),
        new WorkshopChoice("OTHER", "Sonstiges")
    };

    public WorkshopPageViewModel(DesktopApiClient api, CompanyContext companyContext)
        : base("Werkstatt & Wartung", "Schäden, Reparaturen, Wartungsintervalle, Fahrzeugfristen und Kosten")
    {
        _api = api;
        _companyContext = companyContext;

        // Each command's second argument is its can-execute check. These checks read CanManage and
        // the current selections, and only update when RaiseCommandStates is called.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        NewOrderCommand = new RelayCommand<object?>(_ => ResetOrderEditor());
        // Reporting needs only an asset, so users without manage rights can also submit. The
        // manage-only commands below also require CanManage.
        SubmitOrderCommand = new AsyncRelayCommand(SubmitOrderAsync, () => SelectedAsset is not null);
        SaveOrderCommand = new AsyncRelayCommand(SaveOrderAsync, () => CanEditOrder);
        StartOrderCommand = new AsyncRelayCommand(() => SetOrderStatusAsync("IN_PROGRESS"), () => CanStartOrder);
        CompleteOrderCommand = new AsyncRelayCommand(() => SetOrderStatusAsync("COMPLETED"), () => CanCompleteOrder);
        CancelOrderCommand = new AsyncRelayCommand(() => SetOrderStatusAsync("CANCELLED"), () => CanCancelOrder);
        CreateScheduleCommand = new AsyncRelayCommand(CreateScheduleAsync, () => CanManage && SelectedAsset is not null);
        PlanScheduleCommand = new AsyncRelayCommand(PlanScheduleAsync, () => CanManage && SelectedSchedule is not null);
        ToggleScheduleCommand = new AsyncRelayCommand(ToggleScheduleAsync, () => CanManage && SelectedSchedule is not null);
        CreateDeadlineCommand = new AsyncRelayCommand(CreateDeadlineAsync, () => CanManage && SelectedAsset is not null);
        // Deadlines can be completed or cancelled only while their status is ACTIVE, so a finished
        // deadline cannot change again from here.
        CompleteDeadlineCommand = new AsyncRelayCommand(() => SetDeadlineStatusAsync("COMPLETED"), () => CanManage && SelectedDeadline?.Status == "ACTIVE");
        CancelDeadlineCommand = new AsyncRelayCommand(() => SetDeadlineStatusAsync("CANCELLED"), () => CanManage && SelectedDeadline?.Status == "ACTIVE");
    }

    public WorkshopSummary? Summary
    {
        get => _summary;
        private set => SetProperty(ref _summary, value);
    }

    public bool CanManage
    {
        get => _canManage;
        private set
        {
            // Manage rights come from the server on each load. Changing them re-evaluates every
            // command, the order-planning flag and the submit label.
            if (SetProperty(ref _canManage, value))
            {
                // CanEditOrder, CanStartOrder and the other state properties also read CanManage,
                // and RaiseCommandStates raises change events for those as well.
                RaiseCommandStates();
                OnPropertyChanged(nameof(CanPlanOrder));
                OnPropertyChanged(nameof(SubmitOrderLabel));
            }
        }
    }

    public string Currency
    {
        get => _currency;
        private set => SetProperty(ref _currency, value);
    }

    public WorkshopAssetOption? SelectedAsset
    {
        get => _selectedAsset;
        set
        {
            if (SetProperty(ref _selectedAsset, value))
            {
                // Prefills only while the editor holds a new order, so picking an asset never
                // overwrites the odometer of an order being edited. An auto-refresh that re-selects
                // the same asset suppresses it too, so typed odometer values survive.
                if (value is not null && SelectedOrder is null && !_suppressOrderApply)
                {
                    OrderOdometerKm = value.OdometerKm;
                    // The next schedule odometer is the current odometer plus the interval, and
                    // always at least 1 km above it. For example, 120000 km with a 25000 km
                    // interval gives 145000, and with an interval of 0 it gives 120001.
                    ScheduleNextOdometerKm = value.OdometerKm + Math.Max(1, ScheduleIntervalKm);
                }

                RaiseCommandStates();
            }
        }
    }

    public WorkshopOrderItem? SelectedOrder
    {
        get => _selectedOrder;
        set
        {
            // An unchanged selection returns here, so selecting the same order again never
            // overwrites the editor fields.
            if (!SetProperty(ref _selectedOrder, value))
            {
                return;
            }

            if (value is not null && !_suppressOrderApply)
            {
                ApplyOrder(value);
            }

            RaiseCommandStates();
        }
    }

    public WorkshopScheduleItem? SelectedSchedule
    {
        get => _selectedSchedule;
        set
        {
            if (SetProperty(ref _selectedSchedule, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public WorkshopDeadlineItem? SelectedDeadline
    {
        get => _selectedDeadline;
        set
        {
            if (SetProperty(ref _selectedDeadline, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public string OrderType
    {
        get => _orderType;
        set => SetProperty(ref _orderType, value);
    }

    public string OrderPriority
    {
        get => _orderPriority;
        set => SetProperty(ref _orderPriority, value);
    }

    public string OrderTitle
    {
        get => _orderTitle;
        set => SetProperty(ref _orderTitle, value);
    }

    public string OrderDescription
    {
        get => _orderDescription;
        set => SetProperty(ref _orderDescription, value);
    }

    public string WorkshopName
    {
        get => _workshopName;
        set => SetProperty(ref _workshopName, value);
    }

    /// <summary>
    /// A value of 0 means "not given". SubmitOrderAsync then sends the selected asset's odometer
    /// instead, and SetOrderStatusAsync sends null.
    /// </summary>
    public decimal OrderOdometerKm
    {
        get => _orderOdometerKm;
        set => SetProperty(ref _orderOdometerKm, value);
    }

    public decimal EstimatedCost
    {
        get => _estimatedCost;
        set => SetProperty(ref _estimatedCost, value);
    }

    public decimal ActualCost
    {
        get => _actualCost;
        set => SetProperty(ref _actualCost, value);
    }

    /// <summary>
    /// While this is false, PlannedDate is ignored and the request sends plannedAt as null.
    /// HasDueDate works the same way for DueDate.
    /// </summary>
    public bool HasPlannedDate
    {
        get => _hasPlannedDate;
        set => SetProperty(ref _hasPlannedDate, value);
    }

    public DateTime PlannedDate
    {
        get => _plannedDate;
        set => SetProperty(ref _plannedDate, value);
    }

    public bool HasDueDate
    {
        get => _hasDueDate;
        set => SetProperty(ref _hasDueDate, value);
    }

    public DateTime DueDate
    {
        get => _dueDate;
        set => SetProperty(ref _dueDate, value);
    }

    public string ScheduleTitle
    {
        get => _scheduleTitle;
        set => SetProperty(ref _scheduleTitle, value);
    }

    /// <summary>
    /// A value of zero or less means there is no kilometre interval, and it is sent as null. At
    /// least one of the two intervals must be positive.
    /// </summary>
    public decimal ScheduleIntervalKm
    {
        get => _scheduleIntervalKm;
        set => SetProperty(ref _scheduleIntervalKm, value);
    }

    public int ScheduleIntervalMonths
    {
        get => _scheduleIntervalMonths;
        set => SetProperty(ref _scheduleIntervalMonths, value);
    }

    public DateTime ScheduleNextDate
    {
        get => _scheduleNextDate;
        set => SetProperty(ref _scheduleNextDate, value);
    }

    public decimal ScheduleNextOdometerKm
    {
        get => _scheduleNextOdometerKm;
        set => SetProperty(ref _scheduleNextOdometerKm, value);
    }

    public string ScheduleNotes
    {
        get => _scheduleNotes;
        set => SetProperty(ref _scheduleNotes, value);
    }

    public string DeadlineType
    {
        get => _deadlineType;
        set => SetProperty(ref _deadlineType, value);
    }

    public string DeadlineTitle
    {
        get => _deadlineTitle;
        set => SetProperty(ref _deadlineTitle, value);
    }

    public DateTime DeadlineDate
    {
        get => _deadlineDate;
        set => SetProperty(ref _deadlineDate, value);
    }

    public int DeadlineReminderDays
    {
        get => _deadlineReminderDays;
        set => SetProperty(ref _deadlineReminderDays, value);
    }

    public string DeadlineNotes
    {
        get => _deadlineNotes;
        set => SetProperty(ref _deadlineNotes, value);
    }

    /// <summary>
    /// This is set after each successful write. Only ResetOrderEditor clears it, and only when
    /// called without keepMessage.
    /// </summary>
    public string? SuccessMessage
    {
        get => _successMessage;
        private set => SetProperty(ref _successMessage, value);
    }

    /// <summary>
    /// These flags are computed and do not react to collection changes on their own, so
    /// NotifyCollectionStates must be called after each refill.
    /// </summary>
    public bool HasOrders => Orders.Count > 0;
    public bool HasSchedules => Schedules.Count > 0;
    public bool HasDeadlines => Deadlines.Count > 0;
    public bool HasCostLeaders => CostLeaders.Count > 0;
    public bool IsNewOrder => SelectedOrder is null;
    public bool CanPlanOrder => CanManage && IsNewOrder;

    /// <summary>
    /// Completed and cancelled orders are final. Editing and cancelling are blocked for both, so
    /// only open orders can change.
    /// </summary>
    public bool CanEditOrder => CanManage && SelectedOrder is not null &&
                                SelectedOrder.Status is not ("COMPLETED" or "CANCELLED");

    /// <summary>
    /// A null SelectedOrder gives a null Status, which matches neither pattern, so the result is
    /// false with nothing selected.
    /// </summary>
    public bool CanStartOrder => CanManage && SelectedOrder?.Status is "REPORTED" or "PLANNED";

    public bool CanCompleteOrder => CanManage && SelectedOrder?.Status == "IN_PROGRESS";

    public bool CanCancelOrder => CanManage && SelectedOrder is not null &&
                                   SelectedOrder.Status is not ("COMPLETED" or "CANCELLED");

    /// <summary>
    /// The null-forgiving operator holds here because IsNewOrder is false only when SelectedOrder
    /// is set.
    /// </summary>
    public string OrderEditorTitle =>
        IsNewOrder ? "Schaden oder Reparatur melden" : SelectedOrder!.AssetLabel + " bearbeiten";

    public string SubmitOrderLabel =>
        CanManage ? "Werkstattauftrag anlegen" : "Meldung absenden";

    public string ToggleScheduleLabel =>
        SelectedSchedule?.IsActive == true ? "Wartungsplan pausieren" : "Wartungsplan aktivieren";

    /// <summary>
    /// The page is refreshed automatically every 45 seconds.
    /// </summary>
    public TimeSpan AutoRefreshInterval => TimeSpan.FromSeconds(45);

    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand<object?> NewOrderCommand { get; }
    public AsyncRelayCommand SubmitOrderCommand { get; }
    public AsyncRelayCommand SaveOrderCommand { get; }
    public AsyncRelayCommand StartOrderCommand { get; }
    public AsyncRelayCommand CompleteOrderCommand { get; }
    public AsyncRelayCommand CancelOrderCommand { get; }
    public AsyncRelayCommand CreateScheduleCommand { get; }
    public AsyncRelayCommand PlanScheduleCommand { get; }
    public AsyncRelayCommand ToggleScheduleCommand { get; }
    public AsyncRelayCommand CreateDeadlineCommand { get; }
    public AsyncRelayCommand CompleteDeadlineCommand { get; }
    public AsyncRelayCommand CancelDeadlineCommand { get; }

    /// <summary>
    /// A manual refresh loads server values into the selected order's editor, overwriting local
    /// edits. An auto-refresh leaves the editor untouched.
    /// </summary>
    public override Task RefreshAsync()
    {
        return RunAsync(() => LoadAsync(applyOrder: true));
    }

    public Task AutoRefreshAsync()
    {
        return RunAsync(() => LoadAsync(applyOrder: false));
    }

    /// <summary>
    /// Replaces all lists with the server's state and selects the previous items again by id. With
    /// no company selected, everything is cleared and no request is made.
    /// </summary>
    private async Task LoadAsync(bool applyOrder)
    {
        var company = _companyContext.Selected;
        if (company is null)
        {
            Clear();
            return;
        }

        // The ids are captured first because Replace swaps in new item objects, so the old
        // references cannot be matched afterwards.
        var selectedAssetId = SelectedAsset?.Id;
        var selectedOrderId = SelectedOrder?.Id;
        var selectedScheduleId = SelectedSchedule?.Id;
        var selectedDeadlineId = SelectedDeadline?.Id;

        var overview = await _api.GetAsync<WorkshopOverview>(
            $"workshop/overview?companyId={Uri.EscapeDataString(company.Id)}");

        Summary = overview.Summary;
        Currency = overview.Currency;
        // CanManage is set before the lists and selections are rebuilt. Its setter then refreshes
        // the command states once, and the call at the end refreshes them again for the new
        // selections.
        CanManage = overview.CanManage;
        Replace(Assets, overview.Assets);
        Replace(Orders, overview.Orders);
        Replace(Schedules, overview.Schedules);
        Replace(Deadlines, overview.Deadlines);
        Replace(CostLeaders, overview.CostLeaders);

        // If the previously selected asset no longer exists, the first asset is selected instead.
        // It is null only when the company has no assets. Only that fallback prefills the editor on
        // an auto-refresh.
        var reselectedAsset = Assets.FirstOrDefault(item => item.Id == selectedAssetId);
        // On an auto-refresh that finds the same asset again, the odometer prefill is suppressed.
        // On a manual refresh, or when falling back to another asset, the prefill runs.
        _suppressOrderApply = !applyOrder && reselectedAsset is not null;
        try
        {
            SelectedAsset = reselectedAsset ?? Assets.FirstOrDefault();
        }
        finally
        {
            _suppressOrderApply = false;
        }

        // The previous order is selected again without applying it during an auto-refresh. If that
        // order is gone, SelectedOrder becomes null.
        _suppressOrderApply = !applyOrder;
        try
        {
            SelectedOrder = Orders.FirstOrDefault(item => item.Id == selectedOrderId);
        }
        finally
        {
            _suppressOrderApply = false;
        }

        // The setter applies an order only when SetProperty reports a change. This explicit call
        // makes a manual refresh load the server's values into the editor even when nothing
        // changed.
        if (applyOrder && SelectedOrder is not null)
        {
            ApplyOrder(SelectedOrder);
        }

        // Schedules and deadlines fall back to the first item when the previous one is gone.
        // Orders do not: no match leaves the editor on a new order.
        SelectedSchedule = Schedules.FirstOrDefault(item => item.Id == selectedScheduleId) ?? Schedules.FirstOrDefault();
        SelectedDeadline = Deadlines.FirstOrDefault(item => item.Id == selectedDeadlineId) ?? Deadlines.FirstOrDefault();

        NotifyCollectionStates();
        RaiseCommandStates();
    }

    /// <summary>
    /// Creates an order for the selected asset. Users with manage rights create a workshop order,
    /// and other users send a damage or repair report.
    /// </summary>
    private Task SubmitOrderAsync()
    {
        return RunAsync(async () =>
        {
            var company = _companyContext.Selected;
            // With no company or asset, this returns without a request or any message.
            if (company is null || SelectedAsset is null) return;

            ValidateOrder();

            // This is checked after ValidateOrder, so a bad title or description is reported
            // before a forbidden type.
            if (!CanManage && OrderType is not ("DAMAGE" or "REPAIR"))
            {
                throw new InvalidOperationException("Fahrer können Schäden oder Reparaturbedarf melden.");
            }

            await _api.PostAsync<JsonElement>(
                $"workshop/orders?companyId={Uri.EscapeDataString(company.Id)}",
                new
                {
                    assetType = SelectedAsset.AssetType,
                    assetId = SelectedAsset.Id,
                    type = OrderType,
                    priority = OrderPriority,
                    title = OrderTitle.Trim(),
                    description = OrderDescription.Trim(),
                    workshopName = Optional(WorkshopName),
                    odometerKm = OrderOdometerKm > 0 ? OrderOdometerKm : SelectedAsset.OdometerKm,
                    estimatedCost = EstimatedCost > 0 ? EstimatedCost : (decimal?)null,
                    plannedAt = CanManage && HasPlannedDate ? LocalDate(PlannedDate) : null,
                    dueAt = CanManage && HasDueDate ? LocalDate(DueDate) : null
                });

            SuccessMessage = CanManage
                ? "Werkstattauftrag wurde angelegt."
                : "Die Meldung wurde an die Fuhrparkleitung gesendet.";

            // Reload first, then reset: the reset reads the odometer from the refreshed
            // SelectedAsset, and keepMessage keeps the success text just set.
            await LoadAsync(applyOrder: false);
            ResetOrderEditor(keepMessage: true);
        });
    }

    private Task SaveOrderAsync()
    {
        return RunAsync(async () =>
        {
            var company = _companyContext.Selected;
            if (company is null || SelectedOrder is null) return;

            ValidateOrder();
            // The id is saved before the request, because LoadAsync replaces the order objects and
            // the order is selected again by this id.
            var selectedId = SelectedOrder.Id;

            await _api.PatchAsync<JsonElement>(
                $"workshop/orders/{Uri.EscapeDataString(selectedId)}?companyId={Uri.EscapeDataString(company.Id)}",
                new
                {
                    priority = OrderPriority,
                    title = OrderTitle.Trim(),
                    description = OrderDescription.Trim(),
                    workshopName = Optional(WorkshopName),
                    odometerKm = OrderOdometerKm,
                    estimatedCost = EstimatedCost > 0 ? EstimatedCost : (decimal?)null,
                    actualCost = ActualCost > 0 ? ActualCost : (decimal?)null,
                    plannedAt = HasPlannedDate ? LocalDate(PlannedDate) : null,
                    dueAt = HasDueDate ? LocalDate(DueDate) : null
                });

            SuccessMessage = "Werkstattauftrag wurde gespeichert.";
            await LoadAsync(applyOrder: false);
            SelectedOrder = Orders.FirstOrDefault(item => item.Id == selectedId);
        });
    }

    /// <summary>
    /// Moves the selected order to a new status. The can-execute checks allow REPORTED or PLANNED
    /// to IN_PROGRESS, IN_PROGRESS to COMPLETED, and any open order to CANCELLED.
    /// </summary>
    private Task SetOrderStatusAsync(string status)
    {
        return RunAsync(async () =>
        {
            var company = _companyContext.Selected;
            if (company is null || SelectedOrder is null) return;

            var selectedId = SelectedOrder.Id;

            await _api.PatchAsync<JsonElement>(
                $"workshop/orders/{Uri.EscapeDataString(selectedId)}?companyId={Uri.EscapeDataString(company.Id)}",
                new
                {
                    status,
                    actualCost = status == "COMPLETED" && ActualCost > 0 ? ActualCost : (decimal?)null,
                    odometerKm = OrderOdometerKm > 0 ? OrderOdometerKm : (decimal?)null
                });

            // The default branch covers CANCELLED, the only other status this method receives.
            SuccessMessage = status switch
            {
                "IN_PROGRESS" => "Das Fahrzeug ist jetzt für die Disposition gesperrt.",
                "COMPLETED" => "Auftrag abgeschlossen, Fahrzeug freigegeben und Kosten verbucht.",
                _ => "Werkstattauftrag wurde storniert."
            };

            await LoadAsync(applyOrder: false);
            SelectedOrder = Orders.FirstOrDefault(item => item.Id == selectedId);
        });
    }

    /// <summary>
    /// Creates a recurring maintenance plan for the selected asset. The title and notes are cleared
    /// on success, while the intervals and next date stay for the next entry.
    /// </summary>
    private Task CreateScheduleAsync()
    {
        return RunAsync(async () =>
        {
            var company = _companyContext.Selected;
            if (company is null || SelectedAsset is null) return;

            if (ScheduleTitle.Trim().Length < 2)
            {
                throw new InvalidOperationException("Bitte einen Namen für den Wartungsplan angeben.");
            }

            // One positive interval is enough. For example, 0 km with 12 months passes, while 0 km
            // with 0 months is rejected.
            if (ScheduleIntervalKm <= 0 && ScheduleIntervalMonths <= 0)
            {
                throw new InvalidOperationException("Kilometer- oder Monatsintervall muss größer als null sein.");
            }

            await _api.PostAsync<JsonElement>(
                $"workshop/schedules?companyId={Uri.EscapeDataString(company.Id)}",
                new
                {
                    assetType = SelectedAsset.AssetType,
                    assetId = SelectedAsset.Id,
                    title = ScheduleTitle.Trim(),
                    intervalKm = ScheduleIntervalKm > 0 ? ScheduleIntervalKm : (decimal?)null,
                    intervalMonths = ScheduleIntervalMonths > 0 ? ScheduleIntervalMonths : (int?)null,
                    nextDueAt = LocalDate(ScheduleNextDate),
                    nextDueKm = ScheduleNextOdometerKm > 0 ? ScheduleNextOdometerKm : (decimal?)null,
                    notes = Optional(ScheduleNotes)
                });

            SuccessMessage = "Wiederkehrender Wartungsplan wurde gespeichert.";
            ScheduleTitle = string.Empty;
            ScheduleNotes = string.Empty;
            await LoadAsync(applyOrder: false);
        });
    }

    /// <summary>
    /// Creates a MAINTENANCE order from the selected schedule, planned for today, using the
    /// schedule's title, notes and next due date.
    /// </summary>
    private Task PlanScheduleAsync()
    {
        return RunAsync(async () =>
        {
            var company = _companyContext.Selected;
            if (company is null || SelectedSchedule is null) return;

            // The schedule's asset is looked up in the loaded Assets list. If it is not there,
            // this throws instead of sending an order without an asset type.
            var asset = Assets.FirstOrDefault(item => item.Id == SelectedSchedule.AssetId);
            if (asset is null)
            {
                throw new InvalidOperationException("Das Fahrzeug des Wartungsplans ist nicht mehr vorhanden.");
            }

            await _api.PostAsync<JsonElement>(
                $"workshop/orders?companyId={Uri.EscapeDataString(company.Id)}",
                new
                {
                    assetType = asset.AssetType,
                    assetId = asset.Id,
                    scheduleId = SelectedSchedule.Id,
                    type = "MAINTENANCE",
                    priority = SelectedSchedule.DueState == "OVERDUE" ? "HIGH" : "NORMAL",
                    title = SelectedSchedule.Title,
                    description = SelectedSchedule.Notes ?? "Wiederkehrende Wartung laut Wartungsplan.",
                    odometerKm = asset.OdometerKm,
                    plannedAt = LocalDate(DateTime.Today),
                    dueAt = SelectedSchedule.NextDueAt?.ToString("O")
                });

            SuccessMessage = "Aus dem Wartungsplan wurde ein Werkstattauftrag erstellt.";
            await LoadAsync(applyOrder: false);
        });
    }

    /// <summary>
    /// Flips the selected schedule between paused and active.
    /// </summary>
    private Task ToggleScheduleAsync()
    {
        return RunAsync(async () =>
        {
            var company = _companyContext.Selected;
            if (company is null || SelectedSchedule is null) return;

            var scheduleId = SelectedSchedule.Id;

            await _api.PatchAsync<JsonElement>(
                $"workshop/schedules/{Uri.EscapeDataString(scheduleId)}?companyId={Uri.EscapeDataString(company.Id)}",
                new
                {
                    isActive = !SelectedSchedule.IsActive
                });

            // The message is chosen from IsActive before the reload, so it describes the change
            // that was just sent. After LoadAsync, SelectedSchedule is a new object.
            SuccessMessage = SelectedSchedule.IsActive
                ? "Wartungsplan wurde pausiert."
                : "Wartungsplan wurde aktiviert.";

            await LoadAsync(applyOrder: false);
            SelectedSchedule = Schedules.FirstOrDefault(item => item.Id == scheduleId);
        });
    }

    /// <summary>
    /// Creates a dated vehicle deadline with a reminder lead time. The title and notes are cleared
    /// on success, while the type, date and reminder days stay.
    /// </summary>
    private Task CreateDeadlineAsync()
    {
        return RunAsync(async () =>
        {
            var company = _companyContext.Selected;
            if (company is null || SelectedAsset is null) return;

            if (DeadlineTitle.Trim().Length < 2)
            {
                throw new InvalidOperationException("Bitte einen Namen für den Fahrzeugtermin angeben.");
            }

            await _api.PostAsync<JsonElement>(
                $"workshop/deadlines?companyId={Uri.EscapeDataString(company.Id)}",
                new
                {
                    assetType = SelectedAsset.AssetType,
                    assetId = SelectedAsset.Id,
                    type = DeadlineType,
                    title = DeadlineTitle.Trim(),
                    dueAt = LocalDate(DeadlineDate),
                    reminderDays = DeadlineReminderDays,
                    notes = Optional(DeadlineNotes)
                });

            SuccessMessage = "Fahrzeugtermin wurde gespeichert.";
            DeadlineTitle = string.Empty;
            DeadlineNotes = string.Empty;
            await LoadAsync(applyOrder: false);
        });
    }

    /// <summary>
    /// Completes or cancels the selected deadline. The command's can-execute check allows this only
    /// while the deadline is ACTIVE.
    /// </summary>
    private Task SetDeadlineStatusAsync(string status)
    {
        return RunAsync(async () =>
        {
            var company = _companyContext.Selected;
            if (company is null || SelectedDeadline is null) return;

            await _api.PatchAsync<JsonElement>(
                $"workshop/deadlines/{Uri.EscapeDataString(SelectedDeadline.Id)}?companyId={Uri.EscapeDataString(company.Id)}",
                new { status });

            SuccessMessage = status == "COMPLETED"
                ? "Fahrzeugtermin wurde erledigt."
                : "Fahrzeugtermin wurde storniert.";

            await LoadAsync(applyOrder: false);
        });
    }

    /// <summary>
    /// Puts the editor back into new-order mode with default values. The explicit change events
    /// follow because the computed properties below have no setter that raises them.
    /// </summary>
    private void ResetOrderEditor(bool keepMessage = false)
    {
        SelectedOrder = null;
        OrderType = "DAMAGE";
        OrderPriority = "NORMAL";
        OrderTitle = string.Empty;
        OrderDescription = string.Empty;
        WorkshopName = string.Empty;
        // The odometer starts from the selected asset, or 0 when no asset is selected.
        OrderOdometerKm = SelectedAsset?.OdometerKm ?? 0;
        EstimatedCost = 0;
        ActualCost = 0;
        HasPlannedDate = false;
        PlannedDate = DateTime.Today;
        HasDueDate = false;
        DueDate = DateTime.Today.AddDays(7);

        if (!keepMessage)
        {
            SuccessMessage = null;
        }

        OnPropertyChanged(nameof(OrderEditorTitle));
        OnPropertyChanged(nameof(IsNewOrder));
        OnPropertyChanged(nameof(CanPlanOrder));
        RaiseCommandStates();
    }

    /// <summary>
    /// Title and description must each have at least two characters after trimming. For example, "
    /// a " trims to one character and is rejected. The exception goes to RunAsync.
    /// </summary>
    private void ValidateOrder()
    {
        if (OrderTitle.Trim().Length < 2 || OrderDescription.Trim().Length < 2)
        {
            throw new InvalidOperationException("Bitte Titel und Beschreibung vollständig angeben.");
        }

        // Values of zero are allowed here. The request builders turn zero costs into null.
        if (EstimatedCost < 0 || ActualCost < 0 || OrderOdometerKm < 0)
        {
            throw new InvalidOperationException("Kilometerstand und Kosten dürfen nicht negativ sein.");
        }
    }

    /// <summary>
    /// Used when no company is selected. Setting the selections to null also runs their setters,
    /// which refresh the command states.
    /// </summary>
    private void Clear()
    {
        Summary = null;
        Assets.Clear();
        Orders.Clear();
        Schedules.Clear();
        Deadlines.Clear();
        CostLeaders.Clear();
        SelectedAsset = null;
        SelectedOrder = null;
        SelectedSchedule = null;
        SelectedDeadline = null;
        NotifyCollectionStates();
    }

    /// <summary>
    /// Raises change events for the Has* flags, which read collection counts and do not notify on
    /// their own.
    /// </summary>
    private void NotifyCollectionStates()
    {
        OnPropertyChanged(nameof(HasOrders));
        OnPropertyChanged(nameof(HasSchedules));
        OnPropertyChanged(nameof(HasDeadlines));
        OnPropertyChanged(nameof(HasCostLeaders));
    }

    /// <summary>
    /// Must run after any change to CanManage or a selection, because every command check and the
    /// order-state flags read them.
    /// </summary>
    private void RaiseCommandStates()
    {
        SubmitOrderCommand.RaiseCanExecuteChanged();
        SaveOrderCommand.RaiseCanExecuteChanged();
        StartOrderCommand.RaiseCanExecuteChanged();
        CompleteOrderCommand.RaiseCanExecuteChanged();
        CancelOrderCommand.RaiseCanExecuteChanged();
        CreateScheduleCommand.RaiseCanExecuteChanged();
        PlanScheduleCommand.RaiseCanExecuteChanged();
        ToggleScheduleCommand.RaiseCanExecuteChanged();
        CreateDeadlineCommand.RaiseCanExecuteChanged();
        CompleteDeadlineCommand.RaiseCanExecuteChanged();
        CancelDeadlineCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanEditOrder));
        OnPropertyChanged(nameof(CanStartOrder));
        OnPropertyChanged(nameof(CanCompleteOrder));
        OnPropertyChanged(nameof(CanCancelOrder));
        OnPropertyChanged(nameof(ToggleScheduleLabel));
    }

    /// <summary>
    /// Clearing and adding keeps the same collection instance that the view is bound to, at the
    /// cost of one change event per item.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Takes the date only, sets it to 12:00 local time and formats it round-trip with the local
    /// offset. Converting noon to UTC keeps the same calendar day for any offset under twelve
    /// hours.
    /// </summary>
    private static string LocalDate(DateTime value)
    {
        return new DateTimeOffset(DateTime.SpecifyKind(value.Date.AddHours(12), DateTimeKind.Local)).ToString("O");
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, so the API receives no value instead of an empty
    /// string. Other text is sent trimmed.
    /// </summary>
    private static string? Optional(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
