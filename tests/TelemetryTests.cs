/*
 * Tests that drive a started coordinator through its named pipe and then check the queued events,
 * the active-job file and the status. A second group checks how queued events are uploaded. The
 * pipe tests replay lines from a recorded drive, and DriveAsync waits for one SnapshotChanged per
 * line. A restart is simulated by starting a second coordinator on the same data directory and
 * outbox database. The upload tests seed the outbox directly, sign in through a FakeApi and call
 * UploadPendingAsync without starting the pipe.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.Tests;

public class TelemetryTests
{
    /// <summary>
    /// The recorded drive, one JSON line per pipe message; tests take prefixes or suffixes of it to
    /// stop and resume mid-job.
    /// </summary>
    static readonly string[] Drive = File.ReadAllLines(TestData.RepoPath("stubs", "Game", "drive.jsonl"));

    [Fact]
    public async Task AJobDrivenThroughThePipeIsQueuedInOrderAndItsFileRemovedAtTheEnd()
    {
        using var data = new TestData();
        var (coordinator, outbox, pipe) = await StartAsync(data, consent: true);
        var fileSeen = new List<bool>();

        // After each handled line, this records whether the job file exists, so the file's
        // lifetime can be checked line by line.
        await DriveAsync(coordinator, pipe, Drive, () => fileSeen.Add(File.Exists(data.PathOf("active-job.json"))));
        coordinator.Dispose();

        var events = await EventsAsync(outbox);
        Assert.Equal(["JOB_STARTED", "FINE", "VEHICLE_WARNING", "REFUEL", "JOB_PAUSED", "JOB_RESUMED", "JOB_DELIVERED"],
            events.Select(e => e.GetProperty("eventType").GetString()));
        // Sequence numbers start at 1 and follow event order with no gaps: seven events give 1 to
        // 7.
        Assert.Equal(Enumerable.Range(1, 7), events.Select(e => e.GetProperty("sequence").GetInt32()));
        // The job file already exists after the second line and still exists after the
        // third-to-last line, but it is gone once the drive ends.
        Assert.True(fileSeen[1] && fileSeen[^3]);
        Assert.False(File.Exists(data.PathOf("active-job.json")));
        var summary = events[^1].GetProperty("details").GetProperty("summary");
        Assert.Equal((5400, 5180), (events[0].GetProperty("details").GetProperty("deliveryTimeMinutes").GetInt32(), events[^1].GetProperty("details").GetProperty("gameTimeMinutes").GetInt32()));
        Assert.Equal(98, summary.GetProperty("maximumSpeedKph").GetDouble());
        Assert.Equal(1, summary.GetProperty("metrics").GetProperty("refuelCount").GetInt32());
        Assert.Equal(1, summary.GetProperty("metrics").GetProperty("vehicleWarningCount").GetInt32());
        // Delivery clears the current job as well as its file.
        Assert.Null(coordinator.CurrentJobStartedAt);
    }

    [Fact]
    public async Task WithoutConsentNothingIsRecorded()
    {
        using var data = new TestData();
        var (coordinator, outbox, pipe) = await StartAsync(data, consent: false);

        // Ten lines are enough to reach recording territory with consent, so empty results here
        // come from the missing consent.
        await DriveAsync(coordinator, pipe, Drive.Take(10));

        Assert.Equal(0, await outbox.CountAsync());
        Assert.False(File.Exists(data.PathOf("active-job.json")));
        Assert.False(coordinator.Status.Recording);
        coordinator.Dispose();
    }

    [Fact]
    public async Task ARestartRestoresTheRunningJob()
    {
        using var data = new TestData();
        var (first, outbox, pipe) = await StartAsync(data, consent: true);
        // Fifteen lines stop mid-job, after one refuel has been counted.
        await DriveAsync(first, pipe, Drive.Take(15));
        var startedAt = first.CurrentJobStartedAt;
        first.Dispose();

        // The second coordinator shares the data directory and outbox.db but listens on a new pipe
        // name.
        var (second, _, secondPipe) = await StartAsync(data, consent: true);
        Assert.Equal(startedAt, second.CurrentJobStartedAt);
        // The driving metrics survive the restart along with the start time.
        Assert.Equal(1, second.CurrentDrivingMetrics.RefuelCount);
        await DriveAsync(second, secondPipe, Drive.Skip(15));
        second.Dispose();

        var events = await EventsAsync(outbox);
        // Exactly one JOB_STARTED shows the restored job was continued and not started again.
        Assert.Single(events, e => e.GetProperty("eventType").GetString() == "JOB_STARTED");
        Assert.Equal("JOB_DELIVERED", events[^1].GetProperty("eventType").GetString());
        Assert.Equal(events[0].GetProperty("jobId").GetString(), events[^1].GetProperty("jobId").GetString());
        Assert.Equal(1, events[^1].GetProperty("details").GetProperty("summary").GetProperty("metrics").GetProperty("refuelCount").GetInt32());
    }

    [Fact]
    public async Task ClosingOnAUiThreadDuringAJobSavesItWithoutHanging()
    {
        using var data = new TestData();
        var (first, _, pipe) = await StartAsync(data, consent: true);
        await DriveAsync(first, pipe, Drive.Take(15));
        var startedAt = first.CurrentJobStartedAt;
        // Gone before closing, so only the final save can bring it back.
        File.Delete(data.PathOf("active-job.json"));

        // Dispose runs on a thread whose context only runs posted work after Dispose returns, so a
        // Dispose that blocks on such work never finishes and the join below times out.
        var ui = new Thread(() => new OwnThreadContext().Run(first.Dispose)) { IsBackground = true };
        ui.Start();

        Assert.True(ui.Join(TimeSpan.FromSeconds(10)), "Dispose hängt auf dem UI-Thread.");
        // The job file exists only because Dispose wrote it again.
        Assert.True(File.Exists(data.PathOf("active-job.json")));
        var (second, _, _) = await StartAsync(data, consent: true);
        Assert.Equal(startedAt, second.CurrentJobStartedAt);
        second.Dispose();
    }

    /// <summary>Runs posted work only on its own thread, once that thread is free again, as the WPF dispatcher does.</summary>
    sealed class OwnThreadContext : SynchronizationContext
    {
        /// <summary>
        /// Posted callbacks with their state, kept until Run drains them.
        /// </summary>
        readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> _posted = new();

        /// <summary>
        /// Post never runs the callback inline; it only queues it.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state) => _posted.Enqueue((callback, state));

        /// <summary>
        /// Installs this context on the calling thread, runs the action, then drains the queue
        /// until empty, including work posted while draining.
        /// </summary>
        public void Run(Action action)
        {
            SetSynchronizationContext(this);
            action();
            while (_posted.TryDequeue(out var work)) work.Item1(work.Item2);
        }
    }

    [Fact]
    public async Task AJobThatEndedWhileTheClientWasClosedIsDroppedAndTheNextOneStartsAfresh()
    {
        using var data = new TestData();
        var (first, outbox, pipe) = await StartAsync(data, consent: true);
        await DriveAsync(first, pipe, Drive.Take(5));
        first.Dispose();

        var (second, _, secondPipe) = await StartAsync(data, consent: true);
        // Only the drive's final line is sent, and the job restored from the first run is expected
        // to be dropped.
        await DriveAsync(second, secondPipe, [Drive[^1]]);
        Assert.Null(second.CurrentJobStartedAt);
        Assert.False(second.Status.Recording);
        Assert.False(File.Exists(data.PathOf("active-job.json")));
        // Two fresh lines must start a new job, which gives two JOB_STARTED events in total.
        await DriveAsync(second, secondPipe, Drive.Take(2));
        second.Dispose();

        Assert.Equal(2, (await EventsAsync(outbox)).Count(e => e.GetProperty("eventType").GetString() == "JOB_STARTED"));
    }

    [Fact]
    public async Task AnUploadSignsTheBatchAndDeletesExactlyTheAcknowledgedEvents()
    {
        using var data = new TestData();
        var ids = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
        string? body = null;
        // The acknowledgement names ids[0] and ids[2], so only ids[1] should stay in the outbox.
        // The request body is captured to check the signature.
        var api = Registering(new FakeApi()).On("POST telemetry/events", json => { body = json; return new { acknowledged = new[] { ids[0], ids[2] } }; });
        var (coordinator, outbox, credentials) = await UploaderAsync(data, api, ids);

        await coordinator.UploadPendingAsync();

        Assert.Equal([ids[1]], (await outbox.ReadBatchAsync(10)).Select(e => e.Id));
        // The upload registered the device first, through the route added by Registering.
        Assert.Equal("dev_1", (await credentials.GetAsync("usr_1"))!.DeviceId);
        var sent = JsonDocument.Parse(body!).RootElement.GetProperty("events")[0];
        var key = Encoding.UTF8.GetBytes(await credentials.GetDeviceKeyAsync("usr_1"));
        // The signature is Base64 of HMAC-SHA256 over the payload string, keyed with the UTF-8
        // bytes of the stored device key.
        Assert.Equal(Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(sent.GetProperty("payload").GetString()!))),
            sent.GetProperty("signature").GetString());
        Assert.Equal(1, coordinator.Status.PendingEvents);
        Assert.Null(coordinator.SynchronizationError);
        Assert.NotNull(coordinator.Status.LastUploadAt);
    }

    [Fact]
    public async Task AFailedUploadKeepsTheEventsAndReportsASynchronizationError()
    {
        using var data = new TestData();
        // No events route is registered, so FakeApi answers 404 with a "Keine Route" message,
        // which the coordinator is expected to surface verbatim.
        var (coordinator, outbox, _) = await UploaderAsync(data, Registering(new FakeApi()), [Guid.NewGuid()]);

        await coordinator.UploadPendingAsync();

        Assert.Equal(1, await outbox.CountAsync());
        Assert.Equal("Keine Route: POST telemetry/events", coordinator.SynchronizationError);
        Assert.Equal(coordinator.SynchronizationError, coordinator.Status.LastError);
        // An upload failure is kept apart from the telemetry error.
        Assert.Null(coordinator.TelemetryError);
        Assert.False(coordinator.Status.IsSynchronizing);
    }

    /// <summary>
    /// Adds the device registration answer that gives dev_1.
    /// </summary>
    static FakeApi Registering(FakeApi api) =>
        api.On("POST telemetry/devices", new { deviceId = "dev_1", registeredAt = DateTimeOffset.UtcNow });

    static async Task<(TelemetryCoordinator, OfflineEventStore, DeviceCredentialStore)> UploaderAsync(TestData data, FakeApi api, Guid[] ids)
    {
        var outbox = new OfflineEventStore(data.PathOf("outbox.db"));
        // Seeds event i with sequence i + 1 and a payload holding just that sequence.
        for (var i = 0; i < ids.Length; i++)
            await outbox.EnqueueAsync(new PendingTelemetryEvent(ids[i], i + 1, $"{{\"sequence\":{i + 1}}}", DateTimeOffset.UtcNow));
        var credentials = data.Devices();
        var client = await data.SignedInClientAsync(api);
        // This coordinator is never started, so only the upload path is exercised.
        return (new TelemetryCoordinator(await data.SettingsAsync(), client, outbox, credentials, new CompanyContext(), data.Directory), outbox, credentials);
    }

    /// <summary>A started coordinator on its own pipe name, not signed in, so its events stay queued.</summary>
    static async Task<(TelemetryCoordinator, OfflineEventStore, string)> StartAsync(TestData data, bool consent)
    {
        var settings = await data.SettingsAsync();
        await settings.UpdateAsync(current => current with { TelemetryConsent = consent });
        var outbox = new OfflineEventStore(data.PathOf("outbox.db"));
        // Each coordinator gets a unique pipe name ("pt-" plus eight hex digits), so tests and
        // restarts never meet an old server.
        var pipe = "pt-" + Guid.NewGuid().ToString("N")[..8];
        // The FakeApi has no routes and no login is done, so uploads cannot succeed and events
        // stay in the outbox.
        var coordinator = new TelemetryCoordinator(settings, new DesktopApiClient(settings, data.Sessions(), new FakeApi()), outbox,
            data.Devices(), new CompanyContext(), data.Directory) { PipeName = pipe };
        // Started before returning, so the pipe server exists when DriveAsync connects.
        coordinator.Start();
        return (coordinator, outbox, pipe);
    }

    /// <summary>Sends the lines as the plugin does and waits until the coordinator has handled each.</summary>
    static async Task DriveAsync(TelemetryCoordinator coordinator, string pipe, IEnumerable<string> lines, Action? afterEach = null)
    {
        // Released once per SnapshotChanged; each written line waits for one release.
        using var handled = new SemaphoreSlim(0);
        EventHandler<TelemetrySnapshotChangedEventArgs> onSnapshot = (_, _) => handled.Release();
        // Subscribed before connecting, so no release raised by the first line is missed.
        coordinator.SnapshotChanged += onSnapshot;
        await using (var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out, PipeOptions.Asynchronous))
        {
            await client.ConnectAsync(10_000);
            // AutoFlush sends each line at once; without it the line would sit in the buffer and
            // the wait would time out.
            await using var writer = new StreamWriter(client) { AutoFlush = true };
            foreach (var line in lines)
            {
                await writer.WriteLineAsync(line);
                // On timeout the coordinator's telemetry error becomes the failure message.
                Assert.True(await handled.WaitAsync(TimeSpan.FromSeconds(10)), coordinator.TelemetryError);
                afterEach?.Invoke();
            }
        }
        coordinator.SnapshotChanged -= onSnapshot;
        // The next client may connect only once the server has let this one go and listens anew.
        for (var i = 0; coordinator.Status.PipeConnected && i < 500; i++) await Task.Delay(10);
    }

    /// <summary>
    /// Reads up to 100 queued events and parses each payload for inspection.
    /// </summary>
    static async Task<JsonElement[]> EventsAsync(OfflineEventStore outbox) =>
        (await outbox.ReadBatchAsync(100)).Select(e => JsonDocument.Parse(e.Payload).RootElement).ToArray();
}
