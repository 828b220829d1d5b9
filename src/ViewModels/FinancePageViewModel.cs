/*
 * Shows one company's account as a summary plus three lists, all filled from a single overview
 * request for the company picked in the shared company context. LoadAsync clears everything when
 * no company is picked. Otherwise it replaces each list and restores the selected booking by id.
 * Reversing posts for the selected booking and then reloads through the same path, so the
 * counter-booking appears in the list.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

/// <summary>
/// The company account: balance, months, expense categories and bookings; managers reverse a
/// posted booking.
/// </summary>
public sealed class FinancePageViewModel : PageViewModel
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _companyContext;
    private FinanceSummary? _summary;
    private FinanceTransactionListItem? _selectedTransaction;
    private bool _canManage;
    private string? _successMessage;

    public ObservableCollection<FinanceTransactionListItem> Transactions { get; } = [];
    public ObservableCollection<FinanceMonthItem> Months { get; } = [];
    public ObservableCollection<FinanceCategoryItem> ExpenseCategories { get; } = [];

    public FinancePageViewModel(DesktopApiClient api, CompanyContext companyContext) : base("Finanzen", "Kontostand, Buchungen und Kategorien")
    {
        _api = api;
        _companyContext = companyContext;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // Enabled only for managers and only when the selected booking is reversible; the
        // CanManage and SelectedTransaction setters re-raise CanExecuteChanged so the button
        // follows both.
        ReverseCommand = new AsyncRelayCommand(ReverseAsync, () => CanManage && SelectedTransaction?.CanReverse == true);
    }

    public FinanceSummary? Summary { get => _summary; private set => SetProperty(ref _summary, value); }
    public bool CanManage { get => _canManage; private set { if (SetProperty(ref _canManage, value)) ReverseCommand.RaiseCanExecuteChanged(); } }
    public string? SuccessMessage { get => _successMessage; private set => SetProperty(ref _successMessage, value); }

    public FinanceTransactionListItem? SelectedTransaction
    {
        get => _selectedTransaction;
        set { if (SetProperty(ref _selectedTransaction, value)) ReverseCommand.RaiseCanExecuteChanged(); }
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ReverseCommand { get; }

    public override Task RefreshAsync() => RunAsync(LoadAsync);

    private async Task LoadAsync()
    {
        var company = _companyContext.Selected;
        if (company is null)
        {
            Summary = null;
            Transactions.Clear();
            Months.Clear();
            ExpenseCategories.Clear();
            SelectedTransaction = null;
            CanManage = false;
            return;
        }

        // The id is read before Replace clears Transactions, since clearing can push a bound
        // selection to null.
        var selectedId = SelectedTransaction?.Id;
        var overview = await _api.GetAsync<FinanceOverview>($"finance/overview?companyId={Uri.EscapeDataString(company.Id)}");
        Summary = overview.Summary;
        CanManage = overview.CanManage;
        Replace(Transactions, overview.Transactions);
        Replace(Months, overview.Months);
        Replace(ExpenseCategories, overview.ExpenseCategories);
        // If the booking is no longer in the reloaded list, the selection becomes null and
        // reversing is disabled.
        SelectedTransaction = Transactions.FirstOrDefault(item => item.Id == selectedId);
    }

    private Task ReverseAsync() => RunAsync(async () =>
    {
        var company = _companyContext.Selected;
        if (company is null || SelectedTransaction is not { CanReverse: true } transaction) return;
        await _api.PostAsync<JsonElement>($"finance/transactions/{Uri.EscapeDataString(transaction.Id)}/reverse?companyId={Uri.EscapeDataString(company.Id)}", new { });
        SuccessMessage = "Buchung wurde storniert; die Gegenbuchung steht in der Liste.";
        // LoadAsync is awaited directly rather than RefreshAsync, because RunAsync returns at once
        // while IsBusy is still true from this reversal.
        await LoadAsync();
    });

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        // Clears and refills the same instance so bindings to the collection stay attached.
        target.Clear();
        foreach (var item in source) target.Add(item);
    }
}
