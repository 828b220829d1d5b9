/*
 * Tests for the fleet, garage sync, events, finance, statistics, career, news and audit page view
 * models, run against a FakeApi that maps "METHOD path" keys to canned JSON or to callbacks that
 * capture request bodies. Each test builds a signed-in client over an isolated TestData folder,
 * refreshes a page, and may run commands through the Click helper. It then asserts on the recorded
 * request lines, which are the method and path followed by the serialized body, and on page state.
 * The garage sync tests copy a text save from the repository's stubs into a temporary documents
 * folder, so ScsGarageSyncService reads a real file from disk.
 */
using System.Text.Json;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;
using Pelretia.Telemetry.ViewModels;
using static Pelretia.Telemetry.Tests.Pages;

namespace Pelretia.Telemetry.Tests;

public class FleetFinanceAndCommunityPageTests
{
    /// <summary>
    /// Relative save slot under the documents folder. The game and profile folder names in this
    /// path come back as Game and ProfileId in the synced profile asserted below.
    /// </summary>
    const string SaveSlot = "Euro Truck Simulator 2/profiles/4D6178/save/autosave";

    /// <summary>A documents folder holding a copy of the text save shipped under stubs/Game.</summary>
    static string DocumentsWithShippedSave(TestData data)
    {
        // PathOf hands out a path inside the per-test folder, so each test gets its own documents
        // tree.
        var documents = data.PathOf("Documents");
        Directory.CreateDirectory(Path.Combine(documents, SaveSlot));
        // The copy keeps the same relative slot as the stub tree. File.Copy without overwrite
        // throws if the target exists, so this helper can run only once per TestData.
        File.Copy(TestData.RepoPath("stubs", "Game", "Documents", SaveSlot, "game.sii"), Path.Combine(documents, SaveSlot, "game.sii"));
        return documents;
    }

    [Fact]
    public async Task FleetPageEditsAnAssetAndSyncsTheTrucksOfTheShippedTextSave()
    {
        using var data = new TestData();
        // Holds the raw JSON body of the garage-sync POST so it can be deserialized after the
        // command. If no sync request arrives it stays null, and the later `sync!` makes
        // deserialization throw rather than pass.
        string? sync = null;
        // The garage-sync callback answers with created 1, updated 1 and missing 0. Those counts
        // are what the success message asserted at the end is built from.
        var api = new FakeApi()
            .On("GET fleet/overview?companyId=cmp_1", new
            {
                canManage = true,
                summary = new { total = 1, trucks = 1 },
                assets = new[] { new { id = "veh_1", assetType = "TRUCK", internalNumber = "LKW 01", name = "Scania S 730", licensePlate = "PL-X 101", status = "AVAILABLE", odometerKm = 120000 } },
                members = new[] { new { id = "mem_1", displayName = "Max Fahrer" } },
                maintenance = Array.Empty<object>()
            })
            .On("PATCH fleet/assets/veh_1?companyId=cmp_1", new { })
            .On("POST fleet/garage-sync?companyId=cmp_1", body => { sync = body; return new { created = 1, updated = 1, missing = 0 }; });
        var client = await data.SignedInClientAsync(api);
        // The sync service is rooted at the copied documents folder, not at the real user folder,
        // so the test never touches an installed game.
        var page = new FleetPageViewModel(client, Company(), await data.SettingsAsync(), new ScsGarageSyncService(client, DocumentsWithShippedSave(data)));

        await page.RefreshAsync();
        // Single() fails the test unless the refresh produced exactly one asset from the overview
        // route.
        page.SelectedAsset = page.Assets.Single();
        page.Name = "Scania S 770";
        page.AssignedMemberId = "mem_1";
        // The edited name and assigned member must reach the PATCH body. The save runs before the
        // sync, so both requests appear in order.
        await Click(page, page.SaveAssetCommand);
        await Click(page, page.SyncGarageCommand);

        Assert.Null(page.ErrorMessage);
        // StartsWith pins the field order assetType, internalNumber, name at the head of the
        // serialized body. assignedMemberId is only checked with Contains because its position is
        // not fixed.
        Assert.Contains(api.Requests, request => request.StartsWith("PATCH fleet/assets/veh_1?companyId=cmp_1 {\"assetType\":\"TRUCK\",\"internalNumber\":\"LKW 01\",\"name\":\"Scania S 770\"") && request.Contains("\"assignedMemberId\":\"mem_1\""));
        // FakeApi.Web holds the serializer options used to read the camelCase body back into the
        // profile record.
        var profile = JsonSerializer.Deserialize<ScsGarageProfile>(sync!, FakeApi.Web)!;
        Assert.Equal(("ETS2", "4D6178"), (profile.Game, profile.ProfileId));
        // Both trucks of the shipped save are expected in file order. The records compare by
        // value, so every field, including the fractional odometer readings, must match exactly.
        Assert.Equal(
            [
                new ScsGarageVehicle("_nameless.2a7.1a2b", "vehicle.scania.s_2016", "Scania", "S", "PL-X 101", 120000.5, "Calais", true),
                new ScsGarageVehicle("_nameless.2a7.5e6f", "vehicle.volvo.fh16_2012", "Volvo", "FH16", "PL-X 102", 48210.25, "Duisburg", false)
            ],
            profile.Vehicles);
        // The success text embeds the three counts returned by the fake sync route, in the order
        // new, updated, missing.
        Assert.Equal("Spielgarage abgeglichen: 1 neu, 1 aktualisiert, 0 nicht mehr im Spielstand.", page.SuccessMessage);
    }

    [Fact]
    public async Task GarageSyncReportsANewestSaveThatIsNotTextAndAMissingSaveAndSendsNothing()
    {
        using var data = new TestData();
        var api = new FakeApi();
        var client = await data.SignedInClientAsync(api);
        var documents = DocumentsWithShippedSave(data);
        // A second profile under another game folder, holding a save that is not a text save.
        var binary = Path.Combine(documents, "American Truck Simulator", "profiles", "416E6E61", "save", "1", "game.sii");
        Directory.CreateDirectory(Path.GetDirectoryName(binary)!);
        // Writes a handful of raw bytes instead of text, so the file exists but cannot be read as
        // a text save.
        File.WriteAllBytes(binary, [.. "ScsC"u8, 0x01, 0x9F, 0x00, 0x7A, 0xC3, 0x10]);
        // Setting the write time five minutes ahead makes this the newest save under the documents
        // folder, ahead of the copied text save. The service must therefore pick it and fail
        // instead of falling back to the older readable one.
        File.SetLastWriteTimeUtc(binary, DateTime.UtcNow.AddMinutes(5));

        var unreadable = await Assert.ThrowsAsync<InvalidOperationException>(() => new ScsGarageSyncService(client, documents).SyncAsync("cmp_1"));
        // The "leer" path is never created, so the service finds no save at all and takes the
        // second error path.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => new ScsGarageSyncService(client, data.PathOf("leer")).SyncAsync("cmp_1"));

        Assert.Contains("nicht als Text gespeichert", unreadable.Message);
        Assert.StartsWith("Kein Spielstand", missing.Message);
        // Neither failure may send anything: no request line may mention garage-sync.
        Assert.DoesNotContain(api.Requests, request => request.Contains("garage-sync"));
    }

    [Fact]
    public async Task EventsPageShowsAConvoyWithItsAttendancesRepliesAndCreatesOne()
    {
        using var data = new TestData();
        // The detail of evt_2 has no attendances field. This is why Attendances must end up empty
        // after switching to it.
        var api = new FakeApi()
            .On("GET events?companyId=cmp_1", new[]
            {
                new { id = "evt_1", name = "Sonntagskonvoi", startsAt = "2025-01-19T18:00:00Z", source = "LOCAL" },
                new { id = "evt_2", name = "Nachtfahrt", startsAt = "2025-01-20T21:00:00Z", source = "LOCAL" }
            })
            .On("GET companies/cmp_1/members", new[] { Member("usr_1", "OWNER") })
            .On("GET events/evt_1", new { id = "evt_1", name = "Sonntagskonvoi", startsAt = "2025-01-19T18:00:00Z", attendances = new[] { new { id = "att_1", userId = "usr_1", displayName = "Max Fahrer", status = "UNSURE" } } })
            .On("GET events/evt_2", new { id = "evt_2", name = "Nachtfahrt", startsAt = "2025-01-20T21:00:00Z" })
            .On("PUT events/evt_1/attendance", new { })
            .On("POST events?companyId=cmp_1", new { id = "evt_3" });
        var page = new EventsPageViewModel(await data.SignedInClientAsync(api), Company());

        await page.RefreshAsync();
        // RefreshAsync alone already loaded the detail of the first event, since its single
        // attendance shows up without any selection.
        Assert.Equal("Max Fahrer", Assert.Single(page.Attendances).DisplayName);
        // ConfirmCommand answers for the currently selected event. The assertion below expects a
        // PUT with status CONFIRMED.
        await Click(page, page.ConfirmCommand);
        page.NewName = "Montagskonvoi";
        await Click(page, page.CreateCommand);
        // The setter starts the detail load without awaiting it. IdleAsync is awaited so the load
        // can finish before Detail and Attendances are checked.
        page.SelectedEvent = page.Events[1];
        await IdleAsync(page);

        Assert.Null(page.ErrorMessage);
        Assert.Contains("PUT events/evt_1/attendance {\"status\":\"CONFIRMED\"}", api.Requests);
        Assert.Contains(api.Requests, request => request.StartsWith("POST events?companyId=cmp_1 {\"name\":\"Montagskonvoi\""));
        Assert.Equal("evt_2", page.Detail!.Id);
        Assert.Empty(page.Attendances);
    }

    [Fact]
    public async Task FinancePageReversesOnlyAPostedBooking()
    {
        using var data = new TestData();
        // Both rows are POSTED with equal amounts. They differ in direction and category, so only
        // those fields can decide which row is reversible.
        var api = new FakeApi()
            .On("GET finance/overview?companyId=cmp_1", new
            {
                summary = new { currency = "EUR", balance = 250000 },
                canManage = true,
                transactions = new[]
                {
                    new { id = "tx_1", direction = "CREDIT", status = "POSTED", amount = 12000, category = "JOB_INCOME", createdAt = "2025-01-14T16:05:00Z" },
                    new { id = "tx_2", direction = "DEBIT", status = "POSTED", amount = 12000, category = "STORNO", createdAt = "2025-01-14T17:00:00Z" }
                },
                months = new[] { new { key = "2025-01", label = "Jan 2025", income = 120000, expenses = 70000 } },
                expenseCategories = new[] { new { category = "FUEL", amount = 21450, sharePercent = 30.6 } }
            })
            .On("POST finance/transactions/tx_1/reverse?companyId=cmp_1", new { });
        var page = new FinancePageViewModel(await data.SignedInClientAsync(api), Company());

        await page.RefreshAsync();
        // Transactions[1] is the STORNO debit. The reverse command must stay disabled for it.
        page.SelectedTransaction = page.Transactions[1];
        Assert.False(page.ReverseCommand.CanExecute(null));
        page.SelectedTransaction = page.Transactions[0];
        await Click(page, page.ReverseCommand);

        Assert.Null(page.ErrorMessage);
        // The reverse call is a POST with an empty JSON object as body.
        Assert.Contains("POST finance/transactions/tx_1/reverse?companyId=cmp_1 {}", api.Requests);
        // The fake serves the same overview after the reverse, so the balance, months and
        // categories must survive the reload unchanged.
        Assert.Equal(250000m, page.Summary!.Balance);
        Assert.Single(page.Months);
        Assert.Single(page.ExpenseCategories);
    }

    [Fact]
    public async Task StatisticsPageLoadsTheChosenPeriodAndCategory()
    {
        using var data = new TestData();
        var entry = new { rank = 1, driverId = "mem_1", driverDisplay = "Max Fahrer", value = 20, unit = "Fahrten" };
        // The query string carries period and category, so these routes only match once
        // SelectedPeriod and SelectedCategory are set to "week" and "jobs".
        var api = new FakeApi()
            .On("GET statistics/rankings?companyId=cmp_1&period=week&category=jobs", new { period = "week", category = "jobs", entries = new[] { entry } })
            .On("GET statistics/challenge?companyId=cmp_1", new
            {
                enabled = true, periodDays = 7, endsAt = "2025-01-20T00:00:00Z",
                entries = new Dictionary<string, object[]> { ["distance"] = [entry, entry], ["jobs"] = [entry] },
                claimed = new Dictionary<string, string[]>()
            })
            .On("GET statistics/top-transports?companyId=cmp_1&period=week", new
            {
                period = "week", range = new { from = "2025-01-13T00:00:00Z", to = "2025-01-19T23:59:59Z" },
                categories = new[] { new { id = "jobs", label = "Fahrten", unit = "Fahrten", entries = new[] { entry } } }
            });
        // The object initializer sets period and category before RefreshAsync builds any request.
        var page = new StatisticsPageViewModel(await data.SignedInClientAsync(api), Company()) { SelectedPeriod = "week", SelectedCategory = "jobs" };

        await page.RefreshAsync();

        Assert.Null(page.ErrorMessage);
        Assert.Equal("Max Fahrer", Assert.Single(page.Rankings).DriverDisplay);
        Assert.Single(page.ChallengeEntries);
        Assert.Equal("Fahrten", Assert.Single(page.TopTransportCategories).Label);
        // The challenge text starts with periodDays (7) followed by the fixed wording. Only the
        // start is checked because the end date that follows depends on local formatting.
        Assert.StartsWith("7 Tage · endet", page.ChallengeText);
    }

    [Fact]
    public async Task CareerPageShowsProfileAchievementsAndLeaderboard()
    {
        using var data = new TestData();
        var api = new FakeApi().On("GET career/overview?companyId=cmp_1", new
        {
            profile = new { displayName = "Max Fahrer", level = 5, currentXp = 5400, xpIntoLevel = 400, xpForNextLevel = 2000, rank = 3 },
            achievements = new[] { new { id = "ach_1", title = "Erste 1.000 km", earned = true, rewardXp = 100 } },
            unlockedAchievements = 1, totalAchievements = 12, leaderboardEnabled = true,
            leaderboard = new[] { new { rank = 1, memberId = "mem_2", displayName = "Erika Trucker", xp = 9100 } }
        });
        var page = new CareerPageViewModel(await data.SignedInClientAsync(api), Company());

        await page.RefreshAsync();

        Assert.Null(page.ErrorMessage);
        // RankText prefixes the profile's rank 3 with "#".
        Assert.Equal("#3", page.Profile!.RankText);
        // The achievements line is built from unlockedAchievements 1 and totalAchievements 12, not
        // from the single achievement in the list.
        Assert.Equal("1 von 12 Erfolgen freigeschaltet", page.AchievementsText);
        Assert.Single(page.Achievements);
        Assert.Equal("Erika Trucker", Assert.Single(page.Leaderboard).DisplayName);
    }

    [Fact]
    public async Task NewsPageListsTheCompanysNewsAndClearsWithoutACompany()
    {
        using var data = new TestData();
        var api = new FakeApi().On("GET news?companyId=cmp_1", new[] { new { id = "news_1", title = "Wichtige Änderung", body = "Neue Tourenregeln.", publishedAt = "2025-01-15T10:00:00Z", important = true } });
        var company = Company();
        var page = new NewsPageViewModel(await data.SignedInClientAsync(api), company);

        await page.RefreshAsync();
        Assert.True(Assert.Single(page.News).Important);
        // With no company selected, the second refresh must clear News without an error, even
        // though no route exists for that case.
        company.Selected = null;
        await page.RefreshAsync();

        Assert.Null(page.ErrorMessage);
        Assert.Empty(page.News);
    }

    [Fact]
    public async Task AuditPageListsTheDriversVehicleLimits()
    {
        using var data = new TestData();
        var api = new FakeApi().On("GET audit/vehicle-limits?companyId=cmp_1", new[]
        {
            new { driverId = "mem_1", driverDisplay = "Max Fahrer", limits = new { mass = 19000, rpmMax = 2500 }, allowedSource = "OBSERVED",
                  observed = new { recordedAt = "2025-01-15T09:00:00Z", limits = new { mass = 19000, rpmMax = 2500 } } }
        });
        var page = new AuditPageViewModel(await data.SignedInClientAsync(api), Company());

        await page.RefreshAsync();

        Assert.Null(page.ErrorMessage);
        var limits = Assert.Single(page.VehicleLimits);
        // RpmMax is read as a double, and Initial is null because the response has no initial
        // sample.
        Assert.Equal(("OBSERVED", 2500d, (VehicleLimitsSampleDto?)null), (limits.AllowedSource, limits.Observed!.Limits.RpmMax, limits.Initial));
    }
}
