/*
 * Tests for the jobs, notifications, company, members and applications page view models against
 * FakeApi. Several routes are callbacks that read a captured flag (reviewed, read, accepted), and
 * the matching write route flips that flag. Any GET after a command therefore returns the new
 * state, which lets the tests check that pages reload after each write. The Job helper supplies
 * one payload shape that is shared by the paged list and the detail responses.
 */
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;
using Pelretia.Telemetry.ViewModels;
using static Pelretia.Telemetry.Tests.Pages;

namespace Pelretia.Telemetry.Tests;

public class JobsCompanyAndMemberPageTests
{
    /// <summary>
    /// Only the status differs between calls, so one shape can stand for a recording, completed or
    /// approved trip.
    /// </summary>
    static object Job(string id, string status) => new
    {
        id, status, riskLevel = "NONE", jobMarket = "freight_market", startedAt = "2025-01-14T08:00:00Z",
        sourceCity = "Calais", destinationCity = "Duisburg",
        driver = new { id = "mem_1", displayName = "Max Fahrer" }, device = new { id = "dev_1", name = "PC" },
        summary = new { sampleCount = 2, anomalySignals = Array.Empty<string>(), computedAt = "2025-01-14T16:00:00Z" },
        reviews = Array.Empty<object>()
    };

    [Fact]
    public async Task JobsPageLoadsTripsAndLiveDriversOpensADriversTripAndReviewsIt()
    {
        using var data = new TestData();
        // Flipped by the review POST. The list and detail callbacks read it and then return
        // APPROVED and canReview false.
        var reviewed = false;
        // The list route pins page 1 and pageSize 30, the values the page requests on refresh.
        var api = new FakeApi()
            .On("GET jobs/paged?companyId=cmp_1&page=1&pageSize=30", _ => new { items = new[] { Job("job_1", reviewed ? "APPROVED" : "COMPLETED") }, total = 1, page = 1, pageSize = 30, totalPages = 1 })
            .On("GET dispatch/live?companyId=cmp_1", new
            {
                drivers = new[] { new { id = "job_9", driver = new { id = "mem_1", displayName = "Max Fahrer" }, alerts = Array.Empty<string>(), isRecording = true } },
                recordingJobs = 1, activeDrivers = 1, staleDrivers = 0, longRunningJobs = 0, unassignedJobs = 0, alerts = 0, generatedAt = "2025-01-15T10:00:00Z"
            })
            .On("GET jobs/job_9", new { job = Job("job_9", "RECORDING"), routePoints = Array.Empty<object>(), routePointCount = 0, events = Array.Empty<object>(), canReview = false, generatedAt = "2025-01-15T10:00:00Z" })
            .On("GET jobs/job_1", _ => new { job = Job("job_1", reviewed ? "APPROVED" : "COMPLETED"), routePoints = Array.Empty<object>(), routePointCount = 0, events = Array.Empty<object>(), canReview = !reviewed, generatedAt = "2025-01-15T10:00:00Z" })
            .On("POST jobs/job_1/reviews", _ => { reviewed = true; return new { id = "rev_1" }; });
        var page = new JobsPageViewModel(await data.SignedInClientAsync(api), Company());

        await page.RefreshAsync();
        Assert.Equal("job_1", Assert.Single(page.Jobs).Id);
        Assert.Equal("job_9", Assert.Single(page.LiveDrivers).Id);

        // The live entry's id is a job id, so opening the driver loads job_9. That detail has
        // canReview false, which keeps ApproveCommand disabled.
        await Click(page, page.OpenDriverCommand, page.LiveDrivers[0]);
        Assert.Equal("job_9", page.SelectedJob!.Job.Id);
        Assert.False(page.ApproveCommand.CanExecute(null));

        await Click(page, page.OpenJobCommand, page.Jobs[0]);
        // The surrounding spaces are trimmed away before sending, as the request asserted below
        // shows "Sauber" without padding.
        page.ReviewNote = " Sauber ";
        await Click(page, page.ApproveCommand);

        Assert.Null(page.ErrorMessage);
        Assert.Contains("POST jobs/job_1/reviews {\"status\":\"APPROVED\",\"note\":\"Sauber\"}", api.Requests);
        // Detail and list both show APPROVED, so the approve step reloads both from the callbacks
        // after the POST.
        Assert.Equal("APPROVED", page.SelectedJob!.Job.Status);
        Assert.Equal("APPROVED", page.Jobs[0].Status);
        // CanReview follows the reloaded detail, whose canReview is now !reviewed, that is false.
        Assert.False(page.CanReview);
    }

    [Fact]
    public async Task OpenJobThrowsWhenTheTripCannotBeLoaded()
    {
        using var data = new TestData();
        // No route exists for jobs/job_404, so the fake answers that request with a 404 status.
        var api = new FakeApi()
            .On("GET jobs/paged?companyId=cmp_1&page=1&pageSize=30", new { items = Array.Empty<object>(), total = 0, page = 1, pageSize = 30, totalPages = 0 })
            .On("GET dispatch/live?companyId=cmp_1", new { drivers = Array.Empty<object>(), generatedAt = "2025-01-15T10:00:00Z" });
        var page = new JobsPageViewModel(await data.SignedInClientAsync(api), Company());

        // OpenJobAsync rethrows the DesktopApiException instead of swallowing it. It also copies
        // the message into ErrorMessage and clears IsBusy, and SelectedJob stays null.
        var error = await Assert.ThrowsAsync<DesktopApiException>(() => page.OpenJobAsync("job_404"));

        Assert.Equal(404, error.StatusCode);
        Assert.Equal(error.Message, page.ErrorMessage);
        Assert.False(page.IsBusy);
        Assert.Null(page.SelectedJob);
    }

    [Fact]
    public async Task OpeningANotificationMarksItReadLowersTheCountAndOpensTheTarget()
    {
        using var data = new TestData();
        var read = false;
        var api = new FakeApi()
            .On("GET notifications", _ => new[] { new { id = "ntf_1", type = "JOB_REVIEWED", title = "Fahrt geprüft", body = "", readAt = read ? "2025-01-15T10:00:00Z" : null, createdAt = "2025-01-15T09:00:00Z" } })
            .On("GET notifications/unread-count", _ => new { unread = read ? 1 : 2 })
            .On("PATCH notifications/ntf_1/read", _ => { read = true; return new { }; });
        var unread = new List<int>();
        NotificationListItem? opened = null;
        // The second argument receives the opened item. The third receives each unread count the
        // page loads.
        var page = new NotificationsPageViewModel(await data.SignedInClientAsync(api), item => { opened = item; return Task.CompletedTask; }, unread.Add);

        await page.RefreshAsync();
        await Click(page, page.OpenCommand, page.Notifications[0]);

        Assert.Null(page.ErrorMessage);
        // The sink gets one value per load: 2 from the refresh, then 1 after marking the item
        // read.
        Assert.Equal([2, 1], unread);
        Assert.Equal("ntf_1", opened!.Id);
        Assert.False(page.Notifications[0].IsUnread);
    }

    [Fact]
    public async Task CompanyPageSavesOrCreatesACompanyAndReloadsTheCompanies()
    {
        using var data = new TestData();
        var api = new FakeApi()
            .On("GET companies/cmp_1/members", new[] { Member("usr_1", "OWNER") })
            .On("PATCH companies/cmp_1", new { id = "cmp_1" })
            .On("POST companies", new { id = "cmp_9" });
        var context = Company();
        var reloads = 0;
        // The reload callback counts its calls and renames the selected company, standing in for
        // the company list coming back from the server.
        var page = new CompanyPageViewModel(await data.SignedInClientAsync(api), context, () =>
        {
            reloads++;
            context.Selected = context.Selected! with { Name = "Pelretia Logistik" };
            return Task.CompletedTask;
        });

        await page.RefreshAsync();
        // With usr_1 as OWNER in this member list, the save command is enabled.
        Assert.True(page.SaveCommand.CanExecute(null));
        // The padded name is trimmed in the PATCH body. The tag and the null fields come from the
        // selected company, and the serialized field order is fixed.
        page.Name = " Pelretia Logistik ";
        await Click(page, page.SaveCommand);

        Assert.Null(page.ErrorMessage);
        Assert.Contains("PATCH companies/cmp_1 {\"name\":\"Pelretia Logistik\",\"tag\":\"PEL\",\"logoUrl\":null,\"accentColor\":null,\"truckersmpVtcId\":null}", api.Requests);
        Assert.Equal(1, reloads);
        // SelectedCompany reflects the context after the reload callback changed it.
        Assert.Equal("Pelretia Logistik", page.SelectedCompany!.Name);

        page.NewCompanyName = "Baltic Haulage";
        await Click(page, page.CreateCommand);

        // Creating sends only the name with a null tag, then triggers a second reload.
        Assert.Contains("POST companies {\"name\":\"Baltic Haulage\",\"tag\":null}", api.Requests);
        Assert.Equal(2, reloads);
    }

    [Fact]
    public async Task MembersPageShowsTheCompanysMembersAndDriversCannotEditTheCompany()
    {
        using var data = new TestData();
        // The member list here puts usr_1 as DRIVER ahead of the owner.
        var api = new FakeApi().On("GET companies/cmp_1/members", new[] { Member("usr_1", "DRIVER"), Member("usr_2", "OWNER") });
        var client = await data.SignedInClientAsync(api);
        var members = new MembersPageViewModel(client, Company());
        var company = new CompanyPageViewModel(client, Company(), () => Task.CompletedTask);

        await members.RefreshAsync();
        await company.RefreshAsync();

        Assert.Equal(["Aktiv", "Aktiv"], members.Members.Select(member => member.StatusLabel));
        Assert.Equal("Inhaber", members.Members[0].RolesText);
        // Against the OWNER list used at 345, this DRIVER list leaves the company save command
        // disabled.
        Assert.False(company.SaveCommand.CanExecute(null));
    }

    [Fact]
    public async Task ApplicationsPageAcceptsTheSelectedApplicationAndReloads()
    {
        using var data = new TestData();
        var accepted = false;
        // accepted flips on the accept POST, so the reloaded list returns the application as
        // ACCEPTED.
        var api = new FakeApi()
            .On("GET applications/paged?companyId=cmp_1&page=1&pageSize=30", _ => new
            {
                items = new[] { new { id = "app_1", status = accepted ? "ACCEPTED" : "SUBMITTED", createdAt = "2025-01-14T11:55:00Z", applicant = new { id = "usr_9", displayName = "Neu Fahrer" } } },
                total = 1, page = 1, pageSize = 30, totalPages = 1
            })
            .On("POST applications/app_1/accept", _ => { accepted = true; return new { }; });
        var page = new ApplicationsPageViewModel(await data.SignedInClientAsync(api), Company());

        await page.RefreshAsync();
        // RefreshAsync selected the only application, so AcceptCommand can run without an explicit
        // selection.
        Assert.True(page.AcceptCommand.CanExecute(null));
        await Click(page, page.AcceptCommand);

        Assert.Null(page.ErrorMessage);
        Assert.Contains("POST applications/app_1/accept {}", api.Requests);
        Assert.Equal("Angenommen", page.Selected!.StatusLabel);
        // After the reload the application is no longer SUBMITTED, and RejectCommand turns off
        // with it.
        Assert.False(page.RejectCommand.CanExecute(null));
    }
}
