using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Windows.Input;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;
using Pelretia.Telemetry.ViewModels;

namespace Pelretia.Telemetry.Tests;

/// <summary>
/// The program's own API client and page view models against the built backend stand-in
/// (stubs/Api), started as a child process on a free loopback port.
/// </summary>
public sealed class BackendStandInTests : IAsyncLifetime
{
    /// <summary>
    /// Holds the files of the run (settings, session, outbox); it is disposed in DisposeAsync after
    /// the server is stopped.
    /// </summary>
    readonly TestData _data = new();
    Process? _server;
    string _baseUrl = string.Empty;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port; the listener is stopped again so the
        // server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _baseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        // tests/bin/<configuration>/<framework>/ mirrors stubs/Api/bin/<configuration>/<framework>/.
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        var dll = TestData.RepoPath("stubs", "Api", "bin", output.Parent!.Name, output.Name, "Api.dll");
        // The host named in DOTNET_HOST_PATH is used when that variable is set; otherwise dotnet
        // is taken from the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { dll, "--urls", _baseUrl.TrimEnd('/') },
            WorkingDirectory = Path.GetDirectoryName(dll)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        _server = Process.Start(start)!;
        // Redirected output is read in the background so the child process cannot block on a full
        // pipe.
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        // The loop polls every 200 ms, each try limited to 2 s; errors are swallowed only until 60
        // s have passed, after which the last one fails the setup.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(200))
        {
            // A server that has crashed fails at once with a message instead of waiting out the 60
            // seconds.
            Assert.False(_server.HasExited, "Der Stand-in-Server hat sich beendet.");
            try
            {
                (await http.GetAsync(_baseUrl + "version")).EnsureSuccessStatusCode();
                return;
            }
            catch (Exception) when (DateTime.UtcNow < deadline) { }
        }
    }

    public Task DisposeAsync()
    {
        // The whole process tree is killed, then the test waits up to 10 s for the exit before
        // releasing the process and the test files.
        if (_server is { HasExited: false }) _server.Kill(entireProcessTree: true);
        _server?.WaitForExit(10_000);
        _server?.Dispose();
        _data.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>Runs a command as a click does, once the page is idle, and waits until it is idle again.</summary>
    static async Task Click(PageViewModel page, ICommand command, object? parameter = null)
    {
        // CanExecute is checked only once the page is idle, and a failure is labelled with the
        // page's title.
        await Pages.IdleAsync(page);
        Assert.True(command.CanExecute(parameter), page.Title);
        await Pages.Click(page, command, parameter);
        // A command's failure shows up in ErrorMessage rather than as an exception, so it is
        // asserted here.
        Assert.True(page.ErrorMessage is null, $"{page.Title}: {page.ErrorMessage}");
    }

    /// <summary>
    /// The row count is taken lazily, so it is read only after RefreshAsync has loaded the page.
    /// </summary>
    static (PageViewModel Page, Func<int> Rows) Page<T>(T page, Func<T, int> rows) where T : PageViewModel => (page, () => rows(page));

    [Fact]
    public async Task TheProgramRegistersSignsInLoadsEveryPageAndWritesThroughTheStandIn()
    {
        var settings = new AppSettingsStore(_data.PathOf("settings.json"));
        await settings.UpdateAsync(current => current with { ApiBaseUrl = _baseUrl });
        using var api = new DesktopApiClient(settings, _data.Sessions());
        // A new address on every run keeps the registration from hitting an existing account.
        await api.RegisterAsync($"neu-{Guid.NewGuid():N}@example.com", "Sicheres-Passwort-1", "Neue Fahrerin");
        Assert.Equal("Max Fahrer", (await api.LoginAsync("max.fahrer@example.com", "Pelretia-Demo-2025")).DisplayName);
        var company = new CompanyContext();
        // The list is read again and cmp_1 is selected; Single throws if that company is missing
        // or appears twice. The company page calls this after saving.
        async Task ReloadCompanies() => company.Selected = (await api.GetAsync<IReadOnlyList<CompanySummary>>("companies")).Single(item => item.Id == "cmp_1");
        await ReloadCompanies();

        var outbox = new OfflineEventStore(_data.PathOf("outbox.db"));
        var telemetry = new TelemetryCoordinator(settings, api, outbox, _data.Devices(), company, _data.Directory);
        // The value stays -1 until the notifications page reports a count through its callback.
        var unread = -1;
        var jobs = new JobsPageViewModel(api, company);
        var contracts = new ContractsPageViewModel(api, company);
        var members = new MembersPageViewModel(api, company);
        var applications = new ApplicationsPageViewModel(api, company);
        var companyPage = new CompanyPageViewModel(api, company, ReloadCompanies);
        var workshop = new WorkshopPageViewModel(api, company);
        var notifications = new NotificationsPageViewModel(api, _ => Task.CompletedTask, count => unread = count);
        var pages = new[]
        {
            Page(new DashboardPageViewModel(api, company, outbox, new GameDetectionService(), telemetry), page => page.Servers.Count),
            Page(jobs, page => Math.Min(page.Jobs.Count, page.LiveDrivers.Count)),
            Page(contracts, page => Math.Min(page.Contracts.Count, page.Templates.Count)),
            Page(new DispatchPageViewModel(api, company), page => page.Board!.Lanes.Underway.Count + page.Board.Lanes.Ready.Count),
            Page(members, page => page.Members.Count),
            Page(applications, page => page.Applications.Count),
            Page(companyPage, page => page.CanManage ? 1 : 0),
            Page(new FleetPageViewModel(api, company, settings, new ScsGarageSyncService(api, _data.Directory)), page => page.Assets.Count),
            Page(workshop, page => page.Orders.Count),
            Page(new EventsPageViewModel(api, company), page => page.Events.Count),
            Page(new FinancePageViewModel(api, company), page => page.Transactions.Count),
            Page(new ControllingPageViewModel(api, company, new ControllingReportService()), page => page.Trends.Count),
            Page(new PersonnelPageViewModel(api, company, new PersonnelReportService()), page => page.Plans.Count),
            Page(new StatisticsPageViewModel(api, company), page => page.TopTransportCategories.Count),
            Page(new CareerPageViewModel(api, company), page => page.Achievements.Count),
            Page(new NewsPageViewModel(api, company), page => page.News.Count),
            Page(notifications, page => page.Notifications.Count),
            Page(new AuditPageViewModel(api, company), page => page.VehicleLimits.Count)
        };
        // Each page must load without an error message and show at least one row; the title says
        // which page failed.
        foreach (var (page, rows) in pages)
        {
            await page.RefreshAsync();
            Assert.True(page.ErrorMessage is null, $"{page.Title}: {page.ErrorMessage}");
            Assert.True(rows() > 0, $"{page.Title}: keine Zeilen");
        }

        // Reading a notification lowers the unread count.
        var unreadBefore = unread;
        await Click(notifications, notifications.OpenCommand, notifications.Notifications.First(item => item.IsUnread));
        Assert.Equal(unreadBefore - 1, unread);

        // A contract assigned to oneself is accepted, and the overlay then finds an accepted contract.
        contracts.ContractTitle = "Fisch nach Kiel";
        (contracts.SourceCity, contracts.DestinationCity, contracts.CargoName, contracts.PlannedDistanceKm) = ("Hamburg", "Kiel", "Fisch", 95);
        // The driver is the signed-in user, so the same account can accept the new contract.
        contracts.SelectedDriver = contracts.Drivers.First(member => member.User.Id == api.User!.Id);
        await Click(contracts, contracts.CreateCommand);
        contracts.Selected = contracts.Contracts.First(item => item.Title == "Fisch nach Kiel");
        await Click(contracts, contracts.AcceptCommand);
        Assert.Equal("ACCEPTED", contracts.Contracts.First(item => item.Title == "Fisch nach Kiel").CurrentUserAssignmentStatus);
        // Asking the API directly confirms that the acceptance is stored on the server, not only
        // shown on the page.
        Assert.Equal("ACCEPTED", (await api.GetAsync<ActiveContractDetails>("contracts/active?companyId=cmp_1")).Status);

        // A damage report reaches the workshop list.
        var orders = workshop.Orders.Count;
        (workshop.OrderTitle, workshop.OrderDescription) = ("Spiegel lose", "Rechter Spiegel wackelt");
        await Click(workshop, workshop.SubmitOrderCommand);
        // The list grows by exactly one row, so the page reloads the new order after the submit.
        Assert.Equal(orders + 1, workshop.Orders.Count);

        // A finished trip shows its route and timeline and is approved.
        await jobs.OpenJobAsync("job_5");
        // job_5 must come back with at least two route points and at least one timeline event.
        Assert.True(jobs.SelectedJob!.RoutePoints.Count >= 2 && jobs.SelectedJob.Events.Count > 0);
        await Click(jobs, jobs.ApproveCommand);
        Assert.Equal("APPROVED", jobs.SelectedJob!.Job.Status);
        // Approval has to leave exactly one review, and that review is APPROVED.
        Assert.Equal("APPROVED", Assert.Single(jobs.SelectedJob.Job.Reviews).Status);

        // An accepted applicant joins the company.
        var memberCount = members.Members.Count;
        await Click(applications, applications.AcceptCommand);
        // The members page was loaded before the acceptance, so it is refreshed by hand.
        await members.RefreshAsync();
        Assert.Equal(memberCount + 1, members.Members.Count);

        // Edited company data comes back with the company list.
        companyPage.Name = "Nordlicht Logistik GmbH";
        await Click(companyPage, companyPage.SaveCommand);
        // The new name reaches company.Selected only through the ReloadCompanies callback that the
        // company page calls after saving.
        Assert.Equal("Nordlicht Logistik GmbH", company.Selected!.Name);
    }
}
