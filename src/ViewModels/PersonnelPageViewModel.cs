/*
 * Loads one personnel overview per selected company and month from the desktop API and mirrors it
 * into the plan, payroll, ranking and absence lists and the permission flags. Commands edit a
 * driver's compensation plan, generate, approve and post a monthly payroll run, export the
 * selected payroll item, and create, approve or cancel absences. Each command runs inside
 * RunAsync, calls the API, sets a success message and then reloads through LoadAsync, so the lists
 * and flags always come from the server. The plan edit fields are a separate copy of the selected
 * plan, filled by ApplyPlan and sent back on save.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

/// <summary>
/// AutoRefreshAsync and AutoRefreshInterval are the IAutoRefreshPage members; unlike RefreshAsync,
/// that path reloads without copying the still-selected plan into the edit fields.
/// </summary>
public sealed class PersonnelPageViewModel : PageViewModel, IAutoRefreshPage
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _companyContext;
    private readonly PersonnelReportService _reports;
    /// <summary>
    /// Last loaded overview, kept as the source for exports and for CanExport; null before the
    /// first load and after Clear.
    /// </summary>
    private PersonnelOverview? _overview;
    private PersonnelPeriod? _period;
    private PayrollRun? _run;
    /// <summary>
    /// Placeholder until the first overview supplies the company's currency.
    /// </summary>
    private string _currency = "EUR";
    /// <summary>
    /// Always an invariant "yyyy-MM" string, sent as the period in the overview query and in the
    /// generate request.
    /// </summary>
    private string _selectedMonth;
    private DriverCompensationPlanItem? _selectedPlan;
    private PayrollItem? _selectedPayrollItem;
    private DriverCompensationPlanItem? _selectedAbsenceMember;
    private DriverAbsenceItem? _selectedAbsence;
    private bool _canViewAll;
    private bool _canManage;
    private bool _canApprove;
    private string _planModel = "FIXED";
    private decimal _fixedMonthly;
    private decimal _perJob;
    private decimal _perKm;
    private decimal _damageFreeBonus;
    private decimal _onTimeBonus;
    private decimal _economyBonus;
    /// <summary>
    /// The default of 35 lies inside the 1 to 200 range that SavePlanAsync enforces.
    /// </summary>
    private decimal _economyThreshold = 35m;
    private bool _deductFines;
    private decimal _damageDeduction;
    private decimal _rejectedDeduction;
    private bool _planActive = true;
    private string _absenceType = "VACATION";
    private DateTime _absenceStart = DateTime.Today;
    private DateTime _absenceEnd = DateTime.Today;
    private string _absenceNote = string.Empty;
    private string? _successMessage;
    private string? _reportMessage;
    /// <summary>
    /// True only while LoadAsync reselects the same plan during an auto-refresh; the SelectedPlan
    /// setter then skips ApplyPlan.
    /// </summary>
    private bool _suppressPlanApply;

    public PersonnelPageViewModel(DesktopApiClient api, CompanyContext companyContext, PersonnelReportService reports)
        : base("Personal & Abrechnung", "Vergütung, Fahrerprämien, Monatsläufe und Verfügbarkeit")
    {
        _api = api;
        _companyContext = companyContext;
        _reports = reports;
        // Uses UTC, so around a month boundary the default month can differ from the local
        // calendar month.
        _selectedMonth = DateTime.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        // Eighteen options, from the current month (offset 0) back to offset 17; the value is
        // invariant "yyyy-MM" and the label uses the current culture's month name.
        Months = Enumerable.Range(0, 18)
            .Select(offset => DateTime.UtcNow.AddMonths(-offset))
            .Select(month => new PersonnelMonthOption(month.ToString("yyyy-MM", CultureInfo.InvariantCulture), month.ToString("MMMM yyyy", CultureInfo.CurrentCulture)))
            .ToArray();

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // These predicates are re-evaluated only when RaiseCanExecuteChanged is called, which is
        // why setters and RaiseCommandStates call it after every state that a predicate reads.
        SavePlanCommand = new AsyncRelayCommand(SavePlanAsync, () => CanManage && SelectedPlan is not null);
        GeneratePayrollCommand = new AsyncRelayCommand(GeneratePayrollAsync, () => CanGenerate);
        ApprovePayrollCommand = new AsyncRelayCommand(ApprovePayrollAsync, () => CanApproveRun);
        PostPayrollCommand = new AsyncRelayCommand(PostPayrollAsync, () => CanPostRun);
        ExportCsvCommand = new AsyncRelayCommand(ExportCsvAsync, () => CanExport);
        ExportPdfCommand = new AsyncRelayCommand(ExportPdfAsync, () => CanExport);
        CreateAbsenceCommand = new AsyncRelayCommand(CreateAbsenceAsync, () => SelectedAbsenceMember is not null);
        // Approve is offered only for absences still in status PLANNED, while cancel is offered
        // for any selected absence.
        ApproveAbsenceCommand = new AsyncRelayCommand(() => UpdateAbsenceAsync("APPROVED"), () => CanManage && SelectedAbsence?.Status == "PLANNED");
        CancelAbsenceCommand = new AsyncRelayCommand(() => UpdateAbsenceAsync("CANCELLED"), () => CanManage && SelectedAbsence is not null);
    }

    public IReadOnlyList<PersonnelMonthOption> Months { get; }
    public ObservableCollection<DriverCompensationPlanItem> Plans { get; } = [];
    public ObservableCollection<PayrollItem> PayrollItems { get; } = [];
    public ObservableCollection<PayrollRankingItem> Ranking { get; } = [];
    public ObservableCollection<DriverAbsenceItem> Absences { get; } = [];
    public IReadOnlyList<string> PlanModels { get; } = ["FIXED", "PER_JOB", "PER_KM", "HYBRID"];
    public IReadOnlyList<string> AbsenceTypes { get; } = ["VACATION", "SICK", "UNAVAILABLE", "OTHER"];

    public PersonnelPeriod? Period
    {
        get => _period;
        private set => SetProperty(ref _period, value);
    }

    public PayrollRun? Run
    {
        get => _run;
        private set
        {
            // Generate, approve and post all depend on the run's status, so a new run must refresh
            // every command state and HasRun/HasNoRun.
            if (SetProperty(ref _run, value))
            {
                RaiseCommandStates();
                OnPropertyChanged(nameof(HasRun));
                OnPropertyChanged(nameof(HasNoRun));
            }
        }
    }

    public string Currency
    {
        get => _currency;
        private set => SetProperty(ref _currency, value);
    }

    public string SelectedMonth
    {
        get => _selectedMonth;
        set => SetProperty(ref _selectedMonth, value);
    }

    public bool CanViewAll
    {
        get => _canViewAll;
        private set => SetProperty(ref _canViewAll, value);
    }

    public bool CanManage
    {
        get => _canManage;
        private set
        {
            // The permission flags gate several commands, so a change re-raises all command
            // states.
            if (SetProperty(ref _canManage, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public bool CanApprove
    {
        get => _canApprove;
        private set
        {
            if (SetProperty(ref _canApprove, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public DriverCompensationPlanItem? SelectedPlan
    {
        get => _selectedPlan;
        set
        {
            // When SetProperty reports no change, neither ApplyPlan nor the command refresh runs.
            if (!SetProperty(ref _selectedPlan, value))
            {
                return;
            }

            // A null selection leaves the edit fields holding their last values.
            if (value is not null && !_suppressPlanApply)
            {
                ApplyPlan(value);
            }

            SavePlanCommand.RaiseCanExecuteChanged();
        }
    }

    public PayrollItem? SelectedPayrollItem
    {
        get => _selectedPayrollItem;
        set
        {
            if (SetProperty(ref _selectedPayrollItem, value))
            {
                ExportCsvCommand.RaiseCanExecuteChanged();
                ExportPdfCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public DriverCompensationPlanItem? SelectedAbsenceMember
    {
        get => _selectedAbsenceMember;
        set
        {
            if (SetProperty(ref _selectedAbsenceMember, value))
            {
                CreateAbsenceCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public DriverAbsenceItem? SelectedAbsence
    {
        get => _selectedAbsence;
        set
        {
            if (SetProperty(ref _selectedAbsence, value))
            {
                ApproveAbsenceCommand.RaiseCanExecuteChanged();
                CancelAbsenceCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string PlanModel
    {
        get => _planModel;
        set => SetProperty(ref _planModel, value);
    }

    public decimal FixedMonthly
    {
        get => _fixedMonthly;
        set => SetProperty(ref _fixedMonthly, value);
    }

    public decimal PerJob
    {
        get => _perJob;
        set => SetProperty(ref _perJob, value);
    }

    public decimal PerKm
    {
        get => _perKm;
        set => SetProperty(ref _perKm, value);
    }

    public decimal DamageFreeBonus
    {
        get => _damageFreeBonus;
        set => SetProperty(ref _damageFreeBonus, value);
    }

    public decimal OnTimeBonus
    {
        get => _onTimeBonus;
        set => SetProperty(ref _onTimeBonus, value);
    }

    public decimal EconomyBonus
    {
        get => _economyBonus;
        set => SetProperty(ref _economyBonus, value);
    }

    public decimal EconomyThreshold
    {
        get => _economyThreshold;
        set => SetProperty(ref _economyThreshold, value);
    }

    public bool DeductFines
    {
        get => _deductFines;
        set => SetProperty(ref _deductFines, value);
    }

    public decimal DamageDeduction
    {
        get => _damageDeduction;
        set => SetProperty(ref _damageDeduction, value);
    }

    public decimal RejectedDeduction
    {
        get => _rejectedDeduction;
        set => SetProperty(ref _rejectedDeduction, value);
    }

    public bool PlanActive
    {
        get => _planActive;
        set => SetProperty(ref _planActive, value);
    }

    public string AbsenceType
    {
        get => _absenceType;
        set => SetProperty(ref _absenceType, value);
    }

    public DateTime AbsenceStart
    {
        get => _absenceStart;
        set => SetProperty(ref _absenceStart, value);
    }

    public DateTime AbsenceEnd
    {
        get => _absenceEnd;
        set => SetProperty(ref _absenceEnd, value);
    }

    public string AbsenceNote
    {
        get => _absenceNote;
        set => SetProperty(ref _absenceNote, value);
    }

    public string? SuccessMessage
    {
        get => _successMessage;
        private set => SetProperty(ref _successMessage, value);
    }

    public string? ReportMessage
    {
        get => _reportMessage;
        private set => SetProperty(ref _reportMessage, value);
    }

    public bool HasRun => Run is not null;
    public bool HasNoRun => !HasRun;
    /// <summary>
    /// The "is" pattern binds tighter than &amp;&amp;, so this reads CanManage &amp;&amp; (no run
    /// or a DRAFT run); an APPROVED run, for example, blocks regeneration.
    /// </summary>
    public bool CanGenerate => CanManage && Run is null or { Status: "DRAFT" };
    public bool CanApproveRun => CanApprove && Run?.Status == "DRAFT";
    public bool CanPostRun => CanApprove && Run?.Status == "APPROVED";
    /// <summary>
    /// Exports need both the overview and a selected payroll item because the report service
    /// receives both.
    /// </summary>
    public bool CanExport => _overview is not null && SelectedPayrollItem is not null;

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SavePlanCommand { get; }
    public AsyncRelayCommand GeneratePayrollCommand { get; }
    public AsyncRelayCommand ApprovePayrollCommand { get; }
    public AsyncRelayCommand PostPayrollCommand { get; }
    public AsyncRelayCommand ExportCsvCommand { get; }
    public AsyncRelayCommand ExportPdfCommand { get; }
    public AsyncRelayCommand CreateAbsenceCommand { get; }
    public AsyncRelayCommand ApproveAbsenceCommand { get; }
    public AsyncRelayCommand CancelAbsenceCommand { get; }
    public TimeSpan AutoRefreshInterval => TimeSpan.FromSeconds(60);

    /// <summary>
    /// A manual refresh passes applyPlan true, so the edit fields are reset to the server's values
    /// for the selected plan.
    /// </summary>
    public override Task RefreshAsync() => RunAsync(() => LoadAsync(applyPlan: true));

    public Task AutoRefreshAsync() => RunAsync(() => LoadAsync(applyPlan: false));

    /// <summary>
    /// Reads the overview, replaces all lists, then restores the earlier selections by ID, falling
    /// back to defaults. With no company selected it clears the page instead.
    /// </summary>
    private async Task LoadAsync(bool applyPlan)
    {
        var company = _companyContext.Selected;
        if (company is null)
        {
            Clear();
            return;
        }

        // IDs are captured first because the new items are different objects, so reselection must
        // match by MemberId or Id rather than by reference.
        var selectedPlanId = SelectedPlan?.MemberId;
        var selectedPayrollId = SelectedPayrollItem?.MemberId;
        var selectedAbsenceId = SelectedAbsence?.Id;
        var selectedAbsenceMemberId = SelectedAbsenceMember?.MemberId;
        var overview = await _api.GetAsync<PersonnelOverview>(
            $"personnel/overview?companyId={Uri.EscapeDataString(company.Id)}&period={Uri.EscapeDataString(SelectedMonth)}");
        _overview = overview;
        Period = overview.Period;
        Currency = overview.Currency;
        CanViewAll = overview.CanViewAll;
        CanManage = overview.CanManage;
        CanApprove = overview.CanApprove;
        Replace(Plans, overview.Plans);
        // Without a run the payroll list is empty, and SelectedPayrollItem below becomes null.
        Replace(PayrollItems, overview.Run?.Items ?? []);
        Replace(Ranking, overview.Ranking);
        Replace(Absences, overview.Absences);
        // Set after the lists are filled; the setter's command refresh then sees the new
        // permission flags and status.
        Run = overview.Run;

        // Auto-refresh runs every 60 seconds, so it must not copy the still selected plan into the
        // edit fields, or unsaved edits would be overwritten. A fallback to another plan is copied,
        // so the fields never show one driver's values under another. The flag is reset in finally
        // so an exception cannot leave later selections suppressed.
        var reselectedPlan = Plans.FirstOrDefault(plan => plan.MemberId == selectedPlanId);
        _suppressPlanApply = !applyPlan && reselectedPlan is not null;
        try
        {
            SelectedPlan = reselectedPlan ?? Plans.FirstOrDefault();
        }
        finally
        {
            _suppressPlanApply = false;
        }

        // Applied here as well because the setter copies only when SetProperty reports a change;
        // this makes a manual refresh or save always show the server's stored values.
        if (applyPlan && SelectedPlan is not null)
        {
            ApplyPlan(SelectedPlan);
        }

        // Keeps the same driver's payroll row selected when present, otherwise the first row.
        SelectedPayrollItem = PayrollItems.FirstOrDefault(item => item.MemberId == selectedPayrollId) ?? PayrollItems.FirstOrDefault();
        // No fallback here, so when the selected absence is no longer listed the selection becomes
        // null and approve/cancel are disabled.
        SelectedAbsence = Absences.FirstOrDefault(item => item.Id == selectedAbsenceId);
        // Keeps the member picked in the absence form while it is listed. Otherwise defaults to the
        // signed-in member's own plan entry when it is listed, else to the first plan.
        SelectedAbsenceMember = Plans.FirstOrDefault(plan => plan.MemberId == selectedAbsenceMemberId)
            ?? Plans.FirstOrDefault(plan => plan.MemberId == overview.OwnMemberId) ?? Plans.FirstOrDefault();
        // Re-raised at the end so predicates that read the new selections, not only the permission
        // flags, are refreshed.
        RaiseCommandStates();
    }

    private Task SavePlanAsync() => RunAsync(async () =>
    {
        var company = _companyContext.Selected;
        if (company is null || SelectedPlan is null)
        {
            return;
        }

        // Validation throws before any request is sent; zero is allowed for every amount.
        ValidateNonNegative(FixedMonthly, PerJob, PerKm, DamageFreeBonus, OnTimeBonus, EconomyBonus, DamageDeduction, RejectedDeduction);
        // Inclusive range: 1 and 200 pass, while 0.5 or 201 throws.
        if (EconomyThreshold is < 1 or > 200)
        {
            throw new InvalidOperationException("Der Verbrauchsgrenzwert muss zwischen 1 und 200 l/100 km liegen.");
        }

        // The request uses the server's field names, so the threshold goes out as
        // economyThresholdLPer100Km and DamageDeduction as damageDeductionPerPercent.
        await _api.PutAsync<JsonElement>(
            $"personnel/plans/{Uri.EscapeDataString(SelectedPlan.MemberId)}?companyId={Uri.EscapeDataString(company.Id)}",
            new
            {
                model = PlanModel,
                fixedMonthly = FixedMonthly,
                perJob = PerJob,
                perKm = PerKm,
                damageFreeBonus = DamageFreeBonus,
                onTimeBonus = OnTimeBonus,
                economyBonus = EconomyBonus,
                economyThresholdLPer100Km = EconomyThreshold,
                deductFines = DeductFines,
                damageDeductionPerPercent = DamageDeduction,
                rejectedJobDeduction = RejectedDeduction,
                isActive = PlanActive
            });
        SuccessMessage = $"Vergütungsmodell für {SelectedPlan.DisplayName} gespeichert.";
        // Reloads with applyPlan true so the edit fields show the saved values as the server
        // returns them.
        await LoadAsync(applyPlan: true);
    });

    private Task GeneratePayrollAsync() => RunAsync(async () =>
    {
        var company = _companyContext.Selected;
        if (company is null)
        {
            return;
        }

        // Generates the run for SelectedMonth; the command is only enabled while there is no run
        // or the run is DRAFT.
        await _api.PostAsync<JsonElement>(
            $"personnel/payroll/generate?companyId={Uri.EscapeDataString(company.Id)}",
            new { period = SelectedMonth });
        SuccessMessage = "Monatsabrechnung wurde aus den abgeschlossenen Fahrten neu berechnet.";
        // applyPlan false keeps any unsaved plan edits while the run and its items are reloaded.
        await LoadAsync(applyPlan: false);
    });

    private Task ApprovePayrollAsync() => RunAsync(async () =>
    {
        var company = _companyContext.Selected;
        if (company is null || Run is null)
        {
            return;
        }

        // The approve request carries an empty body; the run and company are identified by the URL
        // alone.
        await _api.PostAsync<JsonElement>(
            $"personnel/payroll/{Uri.EscapeDataString(Run.Id)}/approve?companyId={Uri.EscapeDataString(company.Id)}",
            new { });
        SuccessMessage = "Die Monatsabrechnung wurde freigegeben und gegen Neuberechnung gesperrt.";
        await LoadAsync(applyPlan: false);
    });

    private Task PostPayrollAsync() => RunAsync(async () =>
    {
        var company = _companyContext.Selected;
        if (company is null || Run is null)
        {
            return;
        }

        // Posting is only enabled for an APPROVED run, so the run's lifecycle is DRAFT, then
        // APPROVED, then posted.
        await _api.PostAsync<JsonElement>(
            $"personnel/payroll/{Uri.EscapeDataString(Run.Id)}/post?companyId={Uri.EscapeDataString(company.Id)}",
            new { });
        SuccessMessage = "Die Fahrerabrechnung wurde genau einmal in Finanzen und Controlling gebucht.";
        await LoadAsync(applyPlan: false);
    });

    private Task CreateAbsenceAsync() => RunAsync(async () =>
    {
        var company = _companyContext.Selected;
        if (company is null || SelectedAbsenceMember is null)
        {
            return;
        }

        // Only the dates are compared, so a single-day absence with equal start and end is
        // accepted.
        if (AbsenceEnd.Date < AbsenceStart.Date)
        {
            throw new InvalidOperationException("Das Ende der Abwesenheit liegt vor dem Beginn.");
        }

        // The range covers whole local days: a start on day 3 and end on day 5 sends from day 3 at
        // 00:00:00.0000000 to day 5 at 23:59:59.9999999, each with the local offset.
        var from = LocalDate(AbsenceStart.Date);
        var to = LocalDate(AbsenceEnd.Date.AddDays(1).AddTicks(-1));
        await _api.PostAsync<JsonElement>(
            $"personnel/absences?companyId={Uri.EscapeDataString(company.Id)}",
            new
            {
                driverUserId = SelectedAbsenceMember.MemberId,
                type = AbsenceType,
                from,
                to,
                note = AbsenceNote.Trim()
            });
        // The note is cleared only after the request succeeded, so a failed submission keeps the
        // typed text.
        AbsenceNote = string.Empty;
        // The message wording follows the client's CanManage flag, not the server's response.
        SuccessMessage = CanManage
            ? "Abwesenheit wurde eingetragen und bestätigt."
            : "Abwesenheit wurde zur Bestätigung eingereicht.";
        await LoadAsync(applyPlan: false);
    });

    private Task UpdateAbsenceAsync(string status) => RunAsync(async () =>
    {
        var company = _companyContext.Selected;
        if (company is null || SelectedAbsence is null)
        {
            return;
        }

        // status is the literal passed by the command, either APPROVED or CANCELLED.
        await _api.PatchAsync<JsonElement>(
            $"personnel/absences/{Uri.EscapeDataString(SelectedAbsence.Id)}?companyId={Uri.EscapeDataString(company.Id)}",
            new { status });
        SuccessMessage = status == "APPROVED" ? "Abwesenheit wurde bestätigt." : "Abwesenheit wurde storniert.";
        await LoadAsync(applyPlan: false);
    });

    private Task ExportCsvAsync() => RunAsync(async () =>
    {
        // Checked again because the selection or overview can change between the can-execute check
        // and the run.
        if (_overview is not null && SelectedPayrollItem is not null)
        {
            // The message shows whatever value the report service returns for the written file.
            ReportMessage = $"Fahrerabrechnung als CSV gespeichert: {await _reports.ExportCsvAsync(_overview, SelectedPayrollItem)}";
        }
    });

    private Task ExportPdfAsync() => RunAsync(async () =>
    {
        if (_overview is not null && SelectedPayrollItem is not null)
        {
            ReportMessage = $"Fahrerabrechnung als PDF gespeichert: {await _reports.ExportPdfAsync(_overview, SelectedPayrollItem)}";
        }
    });

    /// <summary>
    /// Copies every editable field from the plan; each setter raises its own change notification.
    /// </summary>
    private void ApplyPlan(DriverCompensationPlanItem plan)
    {
        PlanModel = plan.Model;
        FixedMonthly = plan.FixedMonthly;
        PerJob = plan.PerJob;
        PerKm = plan.PerKm;
        DamageFreeBonus = plan.DamageFreeBonus;
        OnTimeBonus = plan.OnTimeBonus;
        EconomyBonus = plan.EconomyBonus;
        EconomyThreshold = plan.EconomyThresholdLPer100Km;
        DeductFines = plan.DeductFines;
        DamageDeduction = plan.DamageDeductionPerPercent;
        RejectedDeduction = plan.RejectedJobDeduction;
        PlanActive = plan.IsActive;
    }

    /// <summary>
    /// Used when no company is selected; Currency, the permission flags, the messages and the edit
    /// fields keep their previous values.
    /// </summary>
    private void Clear()
    {
        _overview = null;
        Period = null;
        Run = null;
        Plans.Clear();
        PayrollItems.Clear();
        Ranking.Clear();
        Absences.Clear();
        SelectedPlan = null;
        SelectedPayrollItem = null;
        SelectedAbsence = null;
        SelectedAbsenceMember = null;
    }

    /// <summary>
    /// Also notifies the derived flags, since they are computed properties with no backing field to
    /// raise their own changes.
    /// </summary>
    private void RaiseCommandStates()
    {
        SavePlanCommand.RaiseCanExecuteChanged();
        GeneratePayrollCommand.RaiseCanExecuteChanged();
        ApprovePayrollCommand.RaiseCanExecuteChanged();
        PostPayrollCommand.RaiseCanExecuteChanged();
        ApproveAbsenceCommand.RaiseCanExecuteChanged();
        CancelAbsenceCommand.RaiseCanExecuteChanged();
        ExportCsvCommand.RaiseCanExecuteChanged();
        ExportPdfCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(CanApproveRun));
        OnPropertyChanged(nameof(CanPostRun));
    }

    /// <summary>
    /// Treats the value as local wall-clock time and attaches the local offset valid at that
    /// moment, formatted as ISO 8601 round-trip text. The kind is set to Unspecified because
    /// DateTimeOffset throws when a Utc or Local kind disagrees with the given offset.
    /// </summary>
    private static string LocalDate(DateTime value)
    {
        var local = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local)).ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Throws on the first negative value found; an empty argument list passes.
    /// </summary>
    private static void ValidateNonNegative(params decimal[] values)
    {
        if (values.Any(value => value < 0))
        {
            throw new InvalidOperationException("Vergütungen, Prämien und Abzüge dürfen nicht negativ sein.");
        }
    }

    /// <summary>
    /// Refills the same collection instance so bound views keep their source; each Add raises its
    /// own change notification.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }
}
