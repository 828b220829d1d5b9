using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;
using Pelretia.Telemetry.ViewModels;

namespace Pelretia.Telemetry.Tests;

public class ShellPartsTests
{
    [Fact]
    public async Task SettingsAreSavedAndReadBackByANewStore()
    {
        using var data = new TestData();
        var store = await data.SettingsAsync();

        await store.UpdateAsync(current => current with { TelemetryConsent = true, ExpandedSidebarGroups = ["company"], SelectedCompanyId = "cmp_2" });

        var reloaded = new AppSettingsStore(data.PathOf("settings.json")).Current;
        Assert.Equal(store.Current, reloaded with { ExpandedSidebarGroups = store.Current.ExpandedSidebarGroups });
        Assert.Equal(["company"], reloaded.ExpandedSidebarGroups!);
    }

    [Fact]
    public async Task AFailedSaveLeavesCurrentUnchanged()
    {
        using var data = new TestData();
        var store = await data.SettingsAsync();
        Directory.CreateDirectory(data.PathOf("settings.json.tmp"));

        await Assert.ThrowsAnyAsync<Exception>(() => store.UpdateAsync(current => current with { Language = "en" }));

        Assert.Equal("de", store.Current.Language);
    }

    [Fact]
    public void NavigationGroupReportsOnlyRealExpansionChanges()
    {
        var changes = 0;
        var group = new NavigationGroup("company", "Spedition", "", [], isExpanded: true, _ => changes++);

        group.IsExpanded = true;
        group.IsExpanded = false;

        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task AutoRefreshUsesThePageIntervalTheDashboardDefaultOrNone()
    {
        using var data = new TestData();
        var api = await data.SignedInClientAsync(new FakeApi());
        var context = new CompanyContext();
        var outbox = new OfflineEventStore(data.PathOf("outbox.db"));
        var telemetry = new TelemetryCoordinator(await data.SettingsAsync(), api, outbox, data.Devices(), context, data.Directory);

        Assert.Equal(TimeSpan.FromSeconds(10), AutoRefreshPolicy.GetInterval(new DashboardPageViewModel(api, context, outbox, new GameDetectionService(), telemetry)));
        Assert.Equal(TimeSpan.FromSeconds(45), AutoRefreshPolicy.GetInterval(new WorkshopPageViewModel(api, context)));
        Assert.Null(AutoRefreshPolicy.GetInterval(new DiagnosticsPageViewModel(new SystemDiagnosticsService(api, await data.SettingsAsync(), outbox, new GameDetectionService(), new ScsPluginInstallationService(), telemetry, new UpdateService(api, data.Directory), data.Directory))));
    }

    [Fact]
    public async Task SelectingAnOrderFillsTheEditorAndNewOrderResetsIt()
    {
        using var data = new TestData();
        var page = new WorkshopPageViewModel(await data.SignedInClientAsync(new FakeApi()), new CompanyContext());
        var planned = new DateTimeOffset(2025, 3, 4, 12, 0, 0, TimeSpan.Zero);
        var order = new WorkshopOrderItem("ord_1", "veh_1", "TRUCK", "LKW 01", null, null, "REPAIR", "OPEN", "HIGH", "Bremsen", null, "Werkstatt Nord",
            120000, 800, null, planned, null, null, null, planned, "Max", "OK");

        page.SelectedOrder = order;

        Assert.Equal(("REPAIR", "HIGH", "Bremsen", "", "Werkstatt Nord"), (page.OrderType, page.OrderPriority, page.OrderTitle, page.OrderDescription, page.WorkshopName));
        Assert.Equal((120000m, 800m, 0m), (page.OrderOdometerKm, page.EstimatedCost, page.ActualCost));
        Assert.True(page.HasPlannedDate);
        Assert.Equal(planned.LocalDateTime.Date, page.PlannedDate);
        Assert.False(page.HasDueDate);
        Assert.False(page.IsNewOrder);

        page.NewOrderCommand.Execute(null);

        Assert.Equal(("DAMAGE", ""), (page.OrderType, page.OrderTitle));
        Assert.True(page.IsNewOrder);
    }

    [Fact]
    public async Task DispatchPlanCanBeSavedOnceTheBoardLoadHasEnded()
    {
        using var data = new TestData();
        var driver = new { id = "mem_1", label = "Max Fahrer", detail = "", status = "AVAILABLE" };
        var card = new
        {
            id = "card_1", contractId = "con_1", assignmentId = "asg_1", lane = "ready", title = "Stahl", sourceCity = "Calais", destinationCity = "Duisburg",
            cargoName = "Stahl", priority = 50, status = "ASSIGNED", plannedStartAt = "2025-01-15T08:00:00Z", plannedDueAt = "2025-01-15T18:00:00Z",
            driver, alerts = Array.Empty<object>(), alertSeverity = "NONE"
        };
        var none = Array.Empty<object>();
        var api = new FakeApi().On("GET dispatch/board?companyId=cmp_1", new
        {
            lanes = new { planned = none, ready = new[] { card }, underway = none, attention = none, completed = none },
            resources = new { drivers = new[] { driver }, vehicles = none, trailers = none }, canManage = true, generatedAt = "2025-01-15T07:00:00Z"
        });
        var page = new DispatchPageViewModel(await data.SignedInClientAsync(api), Pages.Company());
        var raisedWhileIdle = false;
        page.SavePlanCommand.CanExecuteChanged += (_, _) => raisedWhileIdle |= !page.IsBusy;

        await page.RefreshAsync();

        Assert.Equal("card_1", page.SelectedCard?.Id);
        Assert.True(raisedWhileIdle);
        Assert.True(page.SavePlanCommand.CanExecute(null));
    }
}
