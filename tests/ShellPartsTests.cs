/*
 * Tests for shell pieces: the settings store's persistence and its behavior when a save fails, the
 * navigation group's expansion callback, and the auto-refresh interval policy per page. Further
 * tests cover the workshop order editor, and check that the workshop, personnel and dispatch pages
 * keep user input, selection and command state across refreshes. Pages get a signed-in client over
 * FakeApi inside an isolated TestData folder, as in the other page tests.
 */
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

        // UpdateAsync takes a function from the current settings to the new ones. The result is
        // written to settings.json in the test folder.
        await store.UpdateAsync(current => current with { TelemetryConsent = true, ExpandedSidebarGroups = ["company"], SelectedCompanyId = "cmp_2" });

        // A fresh store reading the same file proves that the values were persisted, not just held
        // in memory.
        var reloaded = new AppSettingsStore(data.PathOf("settings.json")).Current;
        // ExpandedSidebarGroups is copied over before comparing, because record equality compares
        // that list by reference. Its content is checked on its own in the next line.
        Assert.Equal(store.Current, reloaded with { ExpandedSidebarGroups = store.Current.ExpandedSidebarGroups });
        Assert.Equal(["company"], reloaded.ExpandedSidebarGroups!);
    }

    [Fact]
    public async Task AFailedSaveLeavesCurrentUnchanged()
    {
        using var data = new TestData();
        var store = await data.SettingsAsync();
        // A directory at the temporary file path makes writing the temp file fail.
        Directory.CreateDirectory(data.PathOf("settings.json.tmp"));

        await Assert.ThrowsAnyAsync<Exception>(() => store.UpdateAsync(current => current with { Language = "en" }));

        // Current keeps the previous "de" language, so the store only takes on the new settings
        // after a successful write.
        Assert.Equal("de", store.Current.Language);
    }

    [Fact]
    public void NavigationGroupReportsOnlyRealExpansionChanges()
    {
        var changes = 0;
        // The callback fires on each change of IsExpanded. Setting true again on an expanded group
        // must not count, so only the switch to false raises it.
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
        // The coordinator is built only because the dashboard constructor needs it.
        var telemetry = new TelemetryCoordinator(await data.SettingsAsync(), api, outbox, data.Devices(), context, data.Directory);

        // The dashboard refreshes every 10 s, the workshop every 45 s. A null interval, as for
        // diagnostics, means no auto refresh.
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
        // Description, actual cost and due date are null in the order. The editor turns them into
        // "", 0m and HasDueDate false.
        var order = new WorkshopOrderItem("ord_1", "veh_1", "TRUCK", "LKW 01", null, null, "REPAIR", "OPEN", "HIGH", "Bremsen", null, "Werkstatt Nord",
            120000, 800, null, planned, null, null, null, planned, "Max", "OK");

        page.SelectedOrder = order;

        Assert.Equal(("REPAIR", "HIGH", "Bremsen", "", "Werkstatt Nord"), (page.OrderType, page.OrderPriority, page.OrderTitle, page.OrderDescription, page.WorkshopName));
        Assert.Equal((120000m, 800m, 0m), (page.OrderOdometerKm, page.EstimatedCost, page.ActualCost));
        Assert.True(page.HasPlannedDate);
        // The planned offset is converted to local time before taking the date, so the expected
        // day follows the machine's time zone.
        Assert.Equal(planned.LocalDateTime.Date, page.PlannedDate);
        Assert.False(page.HasDueDate);
        Assert.False(page.IsNewOrder);

        page.NewOrderCommand.Execute(null);

        // A new order resets the type to DAMAGE and clears the title.
        Assert.Equal(("DAMAGE", ""), (page.OrderType, page.OrderTitle));
        Assert.True(page.IsNewOrder);
    }

    [Fact]
    public async Task WorkshopAutoRefreshKeepsTheOdometerTypedForANewOrder()
    {
        using var data = new TestData();
        // The overview callback reads this variable on each request, so changing it alters the
        // next response.
        var odometer = 100000;
        var none = Array.Empty<object>();
        var api = new FakeApi().On("GET workshop/overview?companyId=cmp_1", _ => new
        {
            canManage = true, currency = "EUR", summary = new { open = 0 },
            assets = new[] { new { assetType = "TRUCK", id = "veh_1", label = "LKW 01", odometerKm = odometer, status = "AVAILABLE", assignedMemberId = "mem_1" } },
            orders = none, schedules = none, deadlines = none, costLeaders = none
        });
        var page = new WorkshopPageViewModel(await data.SignedInClientAsync(api), Pages.Company());

        await page.RefreshAsync();
        Assert.Equal(100000m, page.OrderOdometerKm);
        // The user types an odometer value, and the server then reports a different one.
        page.OrderOdometerKm = 100020;
        odometer = 100050;
        await page.AutoRefreshAsync();

        // AutoRefreshAsync keeps the typed value, where the first RefreshAsync filled the field
        // from the asset's odometer.
        Assert.Equal(100020m, page.OrderOdometerKm);
    }

    [Fact]
    public async Task PersonnelAutoRefreshKeepsTheAbsenceDriverAndFillsTheFormForAFallbackPlan()
    {
        using var data = new TestData();
        static object Plan(string memberId, decimal fixedMonthly) => new
        {
            memberId, displayName = memberId, memberStatus = "ACTIVE", title = "Fahrer", model = "FIXED", fixedMonthly,
            economyThresholdLPer100Km = 35, isActive = true
        };
        var plans = new[] { Plan("m1", 1000), Plan("m2", 2000), Plan("m3", 3000) };
        var api = new FakeApi().On("GET personnel/overview?companyId=cmp_1&period=2099-01", _ => new
        {
            period = new { key = "2099-01", label = "Januar 2099" }, currency = "EUR", canViewAll = true, canManage = true, canApprove = true,
            ownMemberId = "m1", plans, ranking = Array.Empty<object>(), absences = Array.Empty<object>()
        });
        var page = new PersonnelPageViewModel(await data.SignedInClientAsync(api), Pages.Company(), new PersonnelReportService()) { SelectedMonth = "2099-01" };

        await page.RefreshAsync();
        page.SelectedPlan = page.Plans[1];
        page.SelectedAbsenceMember = page.Plans[2];
        // Reassigning plans drops m2. The route callback captured the variable, so the next
        // overview lists only m1 and m3.
        plans = [plans[0], plans[2]];
        await page.AutoRefreshAsync();

        // The selected plan m2 is gone, so selection falls back to the first plan m1 and the form
        // refills FixedMonthly with 1000.
        Assert.Equal(("m1", 1000m), (page.SelectedPlan?.MemberId, page.FixedMonthly));
        // The absence driver m3 is still in the list, so it stays selected.
        Assert.Equal("m3", page.SelectedAbsenceMember?.MemberId);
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
        // Records whether CanExecuteChanged was ever raised while the page was not busy. Without
        // that, the save button would keep the disabled state it had during loading.
        page.SavePlanCommand.CanExecuteChanged += (_, _) => raisedWhileIdle |= !page.IsBusy;

        await page.RefreshAsync();

        // Refresh selected the only card on the board, which the save plan command needs in order
        // to run.
        Assert.Equal("card_1", page.SelectedCard?.Id);
        Assert.True(raisedWhileIdle);
        Assert.True(page.SavePlanCommand.CanExecute(null));
    }
}
