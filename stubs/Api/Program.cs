// Stand-in for the company's backend API, which the desktop client signs in to and reads every page
// from. That server can't be had here, so this one keeps its state in memory, seeded from seed.json
// (or the file given with --seed <path>), and serves the routes the client calls.
using Pelretia.Telemetry.Stubs.Backend;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
Api.Load(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));

// Errors leave in the client's shape {"error":{"message","code"}}, so it can show the message.
app.UseExceptionHandler(error => error.Run(context => Api.Fail(500, "Interner Fehler im Stand-in-Server.", "INTERNAL_ERROR").ExecuteAsync(context)));
// One request at a time: the routes read and change the shared state without locks of their own.
app.Use(async (context, next) =>
{
    await Api.Gate.WaitAsync();
    try { await next(context); }
    finally { Api.Gate.Release(); }
});

app.MapAuth();
app.MapShell();
app.MapEvents();
app.MapContracts();
app.MapDispatch();
app.MapWorkshop();
app.MapControlling();
app.MapPersonnel();
app.MapUpdates();
app.MapTelemetry();
app.MapFleet();
app.MapEventDetails();
app.MapFinance();
app.MapStatistics();
app.MapCareer();
app.MapNews();
app.MapAudit();
app.MapJobs();
app.MapApplications();
app.MapFallback(() => Api.Fail(404, "Diese Route gibt es nicht.", "NOT_FOUND"));

app.Run();
