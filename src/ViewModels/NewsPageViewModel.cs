/*
 * Loads the selected company's news into one list on each refresh, emptying it when no company is
 * picked.
 */
using System.Collections.ObjectModel;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

/// <summary>
/// The company's published news, newest first as the server sends them; a NEWS_PUBLISHED
/// notification opens this page.
/// </summary>
public sealed class NewsPageViewModel : PageViewModel
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _companyContext;

    public ObservableCollection<NewsListItem> News { get; } = [];

    public NewsPageViewModel(DesktopApiClient api, CompanyContext companyContext) : base("Firmennews", "Neuigkeiten der Firma")
    {
        _api = api;
        _companyContext = companyContext;
        // Refresh goes through RunAsync, so a click while a load is running is ignored.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
    }

    public AsyncRelayCommand RefreshCommand { get; }

    public override Task RefreshAsync() => RunAsync(async () =>
    {
        var company = _companyContext.Selected;
        if (company is null)
        {
            News.Clear();
            return;
        }

        // Errors from this request are caught by RunAsync and shown as ErrorMessage; because News
        // is cleared only afterwards, a failure leaves the old items in place.
        var news = await _api.GetAsync<IReadOnlyList<NewsListItem>>($"news?companyId={Uri.EscapeDataString(company.Id)}");
        News.Clear();
        foreach (var item in news) News.Add(item);
    });
}
