/*
 * Loads a monthly controlling overview for the selected company from the API and spreads it into
 * bindable properties, observable lists and editable cost and target fields. RefreshAsync and
 * AutoRefreshAsync both go through LoadAsync, but only the manual path copies the server's config
 * into the editable fields. Saving checks those fields, sends them as one PATCH and then reloads
 * with the config applied, so the page shows what the server stored. The last loaded response is
 * kept in _overview, which enables both export commands and is passed whole to the report service.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class ControllingPageViewModel : PageViewModel, IAutoRefreshPage
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _companyContext;
    private readonly ControllingReportService _reports;
    /// <summary>
    /// Last loaded response, kept whole for the exports; null before the first load and after
    /// ClearOverview.
    /// </summary>
    private ControllingOverview? _overview;
    private ControllingSummary? _summary;
    private ControllingGoals? _goals;
    private ControllingPeriod? _period;
    private ControllingRecurringCosts? _recurringCosts;
    private ControllingMaintenancePolicy? _maintenancePolicy;
    /// <summary>
    /// Month key in yyyy-MM form that goes into the overview query; setting it does not reload by
    /// itself, and the next refresh or auto refresh picks it up.
    /// </summary>
    private string _selectedMonth;
    private bool _canManage;
    private decimal _fuelPricePerLiter;
    private decimal _monthlyRevenueTarget;
    private decimal _monthlyExpenseBudget;
    private decimal _monthlyProfitTarget;
    private decimal _monthlyPayroll;
    private decimal _monthlyInsurance;
    private decimal _monthlyLeasing;
    private decimal _monthlyTaxes;
    private decimal _monthlyOtherCosts;
    private string? _successMessage;
    private string? _reportMessage;
    /// <summary>
    /// Shown until the first load replaces it; ClearOverview keeps the last value.
    /// </summary>
    private string _currency = "EUR";
    private bool _maintenanceAutoBlock = true;

    public ControllingPageViewModel(
        DesktopApiClient api,
        CompanyContext companyContext,
        ControllingReportService reports)
        : base("Controlling", "Ergebnis, Ziele, Kosten pro Kilometer und Flottenauslastung")
    {
        _api = api;
        _companyContext = companyContext;
        _reports = reports;
        // Starts on the current UTC month, which is also the first entry of Months.
        _selectedMonth = DateTime.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        // Eighteen options for offsets 0 to 17, current month first and going back. AddMonths
        // clamps the day, so running on a 31st still lands in the shorter earlier month. The key
        // uses invariant culture for the query, and the label uses the user's culture.
        Months = Enumerable.Range(0, 18)
            .Select(offset => DateTime.UtcNow.AddMonths(-offset))
            .Select(month => new ControllingMonthOption(
                month.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                month.ToString("MMMM yyyy", CultureInfo.CurrentCulture)))
            .ToArray();
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        SaveSettingsCommand = new AsyncRelayCommand(SaveSettingsAsync, () => CanManage);
        // Exports stay disabled until a load has set _overview; the predicate reads a plain field,
        // so LoadAsync and ClearOverview raise CanExecuteChanged themselves.
        ExportCsvCommand = new AsyncRelayCommand(ExportCsvAsync, () => _overview is not null);
        ExportPdfCommand = new AsyncRelayCommand(ExportPdfAsync, () => _overview is not null);
    }

    public ObservableCollection<ControllingAlert> Alerts { get; } = [];
    public ObservableCollection<ControllingDriverItem> Drivers { get; } = [];
    public ObservableCollection<ControllingVehicleItem> Vehicles { get; } = [];
    public ObservableCollection<ControllingJobItem> Jobs { get; } = [];
    public ObservableCollection<ControllingTrendItem> Trends { get; } = [];
    public IReadOnlyList<ControllingMonthOption> Months { get; }

    public ControllingSummary? Summary { get => _summary; private set => SetProperty(ref _summary, value); }
    public ControllingGoals? Goals { get => _goals; private set => SetProperty(ref _goals, value); }
    public ControllingPeriod? Period { get => _period; private set => SetProperty(ref _period, value); }
    public ControllingRecurringCosts? RecurringCosts { get => _recurringCosts; private set => SetProperty(ref _recurringCosts, value); }
    public ControllingMaintenancePolicy? MaintenancePolicy { get => _maintenancePolicy; private set => SetProperty(ref _maintenancePolicy, value); }
    public string Currency { get => _currency; private set => SetProperty(ref _currency, value); }

    public string SelectedMonth
    {
        get => _selectedMonth;
        set => SetProperty(ref _selectedMonth, value);
    }

    public bool CanManage
    {
        get => _canManage;
        private set
        {
            // Re-evaluates the save button only when SetProperty reports an actual change of the
            // permission.
            if (SetProperty(ref _canManage, value))
            {
                SaveSettingsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public decimal FuelPricePerLiter { get => _fuelPricePerLiter; set => SetProperty(ref _fuelPricePerLiter, value); }
    public decimal MonthlyRevenueTarget { get => _monthlyRevenueTarget; set => SetProperty(ref _monthlyRevenueTarget, value); }
    public decimal MonthlyExpenseBudget { get => _monthlyExpenseBudget; set => SetProperty(ref _monthlyExpenseBudget, value); }
    public decimal MonthlyProfitTarget { get => _monthlyProfitTarget; set => SetProperty(ref _monthlyProfitTarget, value); }
    public decimal MonthlyPayroll { get => _monthlyPayroll; set => SetProperty(ref _monthlyPayroll, value); }
    public decimal MonthlyInsurance { get => _monthlyInsurance; set => SetProperty(ref _monthlyInsurance, value); }
    public decimal MonthlyLeasing { get => _monthlyLeasing; set => SetProperty(ref _monthlyLeasing, value); }
    public decimal MonthlyTaxes { get => _monthlyTaxes; set => SetProperty(ref _monthlyTaxes, value); }
    public decimal MonthlyOtherCosts { get => _monthlyOtherCosts; set => SetProperty(ref _monthlyOtherCosts, value); }
    public bool MaintenanceAutoBlock { get => _maintenanceAutoBlock; set => SetProperty(ref _maintenanceAutoBlock, value); }

    public string? SuccessMessage { get => _successMessage; private set => SetProperty(ref _successMessage, value); }
    public string? ReportMessage { get => _reportMessage; private set => SetProperty(ref _reportMessage, value); }

    /// <summary>
    /// Computed from the collections and raised only by NotifyCollectionsChanged, after the lists
    /// have been refilled.
    /// </summary>
    public bool HasDrivers => Drivers.Count > 0;
    public bool HasNoDrivers => !HasDrivers;
    public bool HasVehicles => Vehicles.Count > 0;
    public bool HasNoVehicles => !HasVehicles;
    public bool HasJobs => Jobs.Count > 0;
    public bool HasNoJobs => !HasJobs;

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SaveSettingsCommand { get; }
    public AsyncRelayCommand ExportCsvCommand { get; }
    public AsyncRelayCommand ExportPdfCommand { get; }
    public TimeSpan AutoRefreshInterval => TimeSpan.FromSeconds(60);

    public override Task RefreshAsync()
    {
        // A manual refresh reloads the editable settings from the server config, which replaces
        // any unsaved edits.
        return RunAsync(() => LoadAsync(true));
    }

    public Task AutoRefreshAsync()
    {
        // Skips ApplyConfig, so the periodic refresh updates the figures but leaves values being
        // typed into the settings fields untouched.
        return RunAsync(() => LoadAsync(false));
    }

    private async Task LoadAsync(bool applyConfig)
    {
        var company = _companyContext.Selected;
        // Without a company everything loaded is cleared and no request is made.
        if (company is null)
        {
            ClearOverview();
            return;
        }

        var overview = await _api.GetAsync<ControllingOverview>(
            $"controlling/overview?companyId={Uri.EscapeDataString(company.Id)}&month={Uri.EscapeDataString(SelectedMonth)}");
        _overview = overview;
        Summary = overview.Summary;
        Goals = overview.Goals;
        Period = overview.Period;
        RecurringCosts = overview.RecurringCosts;
        MaintenancePolicy = overview.MaintenancePolicy;
        Currency = overview.Currency;
        // Setting CanManage here re-evaluates SaveSettingsCommand whenever the permission changes.
        CanManage = overview.CanManage;
        Replace(Alerts, overview.Alerts);
        Replace(Drivers, overview.Drivers);
        Replace(Vehicles, overview.Vehicles);
        Replace(Jobs, overview.Jobs);
        Replace(Trends, overview.Trends);

        if (applyConfig)
        {
            ApplyConfig(overview.Config);
        }

        // The Has and HasNo flags are raised only after all lists are replaced, so bindings see
        // the final counts.
        NotifyCollectionsChanged();
        ExportCsvCommand.RaiseCanExecuteChanged();
        ExportPdfCommand.RaiseCanExecuteChanged();
    }

    private Task SaveSettingsAsync()
    {
        return RunAsync(async () =>
        {
            var company = _companyContext.Selected;
            if (company is null)
            {
                return;
            }

            // All nine amounts must be zero or more, and MaintenanceAutoBlock is a flag that is
            // not checked. The exception is thrown before the PATCH, so nothing is sent for
            // negative input.
            if (FuelPricePerLiter < 0 || MonthlyRevenueTarget < 0 || MonthlyExpenseBudget < 0 || MonthlyProfitTarget < 0 ||
                MonthlyPayroll < 0 || MonthlyInsurance < 0 || MonthlyLeasing < 0 || MonthlyTaxes < 0 || MonthlyOtherCosts < 0)
            {
                throw new InvalidOperationException("Kosten und Ziele dürfen nicht negativ sein.");
            }

            await _api.PatchAsync<JsonElement>($"controlling/settings?companyId={Uri.EscapeDataString(company.Id)}", new
            {
                fuelPricePerLiter = FuelPricePerLiter,
                monthlyRevenueTarget = MonthlyRevenueTarget,
                monthlyExpenseBudget = MonthlyExpenseBudget,
                monthlyProfitTarget = MonthlyProfitTarget,
                monthlyPayroll = MonthlyPayroll,
                monthlyInsurance = MonthlyInsurance,
                monthlyLeasing = MonthlyLeasing,
                monthlyTaxes = MonthlyTaxes,
                monthlyOtherCosts = MonthlyOtherCosts,
                maintenanceAutoBlock = MaintenanceAutoBlock
            });
            // Reloads with the config applied, so the fields show the values as the server stored
            // them and the figures reflect the new rules; the success text is set only after this
            // reload finishes.
            await LoadAsync(true);
            SuccessMessage = "Controllingregeln gespeichert. Fixkosten und Dieselpreis werden automatisch berücksichtigt.";
        });
    }

    private Task ExportCsvAsync()
    {
        return RunAsync(async () =>
        {
            // Checked again at run time because the command predicate only gates the button, and
            // ClearOverview can set the field to null.
            if (_overview is null)
            {
                return;
            }
            var path = await _reports.ExportCsvAsync(_overview);
            ReportMessage = $"CSV-Bericht gespeichert: {path}";
        });
    }

    private Task ExportPdfAsync()
    {
        return RunAsync(async () =>
        {
            if (_overview is null)
            {
                return;
            }
            var path = await _reports.ExportPdfAsync(_overview);
            ReportMessage = $"PDF-Bericht gespeichert: {path}";
        });
    }

    private void ApplyConfig(ControllingConfig config)
    {
        FuelPricePerLiter = config.FuelPricePerLiter;
        MonthlyRevenueTarget = config.MonthlyRevenueTarget;
        MonthlyExpenseBudget = config.MonthlyExpenseBudget;
        MonthlyProfitTarget = config.MonthlyProfitTarget;
        MonthlyPayroll = config.MonthlyPayroll;
        MonthlyInsurance = config.MonthlyInsurance;
        MonthlyLeasing = config.MonthlyLeasing;
        MonthlyTaxes = config.MonthlyTaxes;
        MonthlyOtherCosts = config.MonthlyOtherCosts;
        MaintenanceAutoBlock = config.MaintenanceAutoBlock;
    }

    /// <summary>
    /// Resets the loaded data but leaves Currency, CanManage and the editable settings fields as
    /// they were.
    /// </summary>
    private void ClearOverview()
    {
        _overview = null;
        Summary = null;
        Goals = null;
        Period = null;
        RecurringCosts = null;
        MaintenancePolicy = null;
        Alerts.Clear();
        Drivers.Clear();
        Vehicles.Clear();
        Jobs.Clear();
        Trends.Clear();
        NotifyCollectionsChanged();
        ExportCsvCommand.RaiseCanExecuteChanged();
        ExportPdfCommand.RaiseCanExecuteChanged();
    }

    private void NotifyCollectionsChanged()
    {
        OnPropertyChanged(nameof(HasDrivers));
        OnPropertyChanged(nameof(HasNoDrivers));
        OnPropertyChanged(nameof(HasVehicles));
        OnPropertyChanged(nameof(HasNoVehicles));
        OnPropertyChanged(nameof(HasJobs));
        OnPropertyChanged(nameof(HasNoJobs));
    }

    /// <summary>
    /// Refills the same instance that the get-only list properties expose, so bindings stay
    /// attached; the collection raises a reset and then one add notification per item.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source) target.Add(item);
    }
}
