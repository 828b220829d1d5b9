using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.Tests;

public class ServiceRuleTests
{
    static readonly ScsTelemetrySnapshot Driving = new(1, "ETS2", false, true, "freight_market", false, false, false, false, false, false, false,
        "Calais", "Duisburg", "Tree-ET", "Stokes", "Stahl", 20000, "Scania S", "Kühlauflieger", 540, 300, 14400, 19, 1000,
        80, 80, 500, 0, 0, 0, 0, 0, 0, 12000, 0, 0, 0, 0, 0, 0, EngineEnabled: true, EngineRpm: 1400, EngineRpmMax: 2500);

    static NotificationListItem Notification(string type, string title = "Titel") =>
        new("n1", type, title, "", null, null, null, DateTimeOffset.UnixEpoch);

    [Fact]
    public void NotificationsFollowTheirCategorySwitchAndQuietHoursThatWrapMidnight()
    {
        var settings = new AppSettings { NotifyConvoys = false, NotificationQuietHoursEnabled = true, NotificationQuietHoursStart = "22:00", NotificationQuietHoursEnd = "06:00" };
        var noon = new DateTimeOffset(2025, 1, 15, 12, 0, 0, TimeSpan.FromHours(1));

        // Noon lies outside quiet hours, so only the category switches and the title decide here.
        Assert.True(DesktopNotificationPolicy.ShouldShow(settings, Notification("COMPANY_MEMBER_JOINED"), noon));
        Assert.False(DesktopNotificationPolicy.ShouldShow(settings, Notification("EVENT_CREATED"), noon));
        // News is filtered by title. The same type is hidden with one title and shown with the
        // other.
        Assert.False(DesktopNotificationPolicy.ShouldShow(settings, Notification("NEWS_PUBLISHED", "Neue Fahrzeuge"), noon));
        Assert.True(DesktopNotificationPolicy.ShouldShow(settings, Notification("NEWS_PUBLISHED", "wichtige Info"), noon));
        // The window runs from 22:00 over midnight to 06:00. 05:59 is still quiet and 06:00 is
        // not, so the end is exclusive.
        Assert.True(DesktopNotificationPolicy.IsQuietTime(settings, new TimeOnly(5, 59)));
        Assert.False(DesktopNotificationPolicy.IsQuietTime(settings, new TimeOnly(6, 0)));
        // An end time that cannot be parsed turns quiet hours off, even at 23:00.
        Assert.False(DesktopNotificationPolicy.IsQuietTime(settings with { NotificationQuietHoursEnd = "6 Uhr" }, new TimeOnly(23, 0)));
    }

    [Fact]
    public void EtaSplitsLongTripsIntoRoadAndTerminalTimeWithABuffer()
    {
        var estimate = RealisticEtaCalculator.Estimate("ETS2", 7200, 150, 19)!;

        Assert.Equal(620, estimate.ExpectedSeconds);
        // The minimum sits 93 seconds below the expected 620, which is 15 % of it.
        Assert.Equal(620 - 93, estimate.MinimumSeconds);
        // With 0 in place of 7200 there is no estimate at all.
        Assert.Null(RealisticEtaCalculator.Estimate("ATS", 0, 10, 20));
        // A time scale of 0.5 is reported as 20.
        Assert.Equal(20, RealisticEtaCalculator.Estimate("ATS", 600, 10, 0.5)!.CurrentGameTimeScale);
    }

    [Fact]
    public void DrivingStyleCountsHarshBrakingOncePerCooldownAndRefuelOnItsRisingEdge()
    {
        var tracker = new DrivingStyleTracker();
        var start = DateTimeOffset.UnixEpoch;
        tracker.Reset(Driving with { SpeedKph = 90 }, start);

        // From 90 to 80 km/h in half a second with the brake at 0.8 counts as a harsh brake.
        Assert.Equal(DrivingIncident.HarshBrake, tracker.AddSample(Driving with { SpeedKph = 80, UserBrake = 0.8 }, start.AddSeconds(0.5)));
        // A second hard brake half a second later falls inside the cooldown and raises nothing.
        Assert.Null(tracker.AddSample(Driving with { SpeedKph = 70, UserBrake = 0.8 }, start.AddSeconds(1)));
        tracker.AddSample(Driving with { SpeedKph = 70, Refuel = true, FuelLiters = 498 }, start.AddSeconds(2));
        // Refuel stays true for two samples but counts once, on the change from false to true.
        tracker.AddSample(Driving with { SpeedKph = 70, Refuel = true, FuelLiters = 497 }, start.AddSeconds(10));
        tracker.AddSample(Driving with { Paused = true }, start.AddSeconds(11));
        tracker.AddSample(Driving with { SpeedKph = 90, UserThrottle = 1 }, start.AddSeconds(12));

        var metrics = tracker.Current;
        Assert.Equal((1, 1, 1, 3.0), (metrics.HarshBrakeCount, metrics.HarshAccelerationCount, metrics.RefuelCount, metrics.FuelUsedLiters));
        Assert.Equal(5, metrics.DrivingSeconds);
        // Comfort, eco, safety and planning each deduct differently, so a swapped slot shows here.
        Assert.Equal((96, 97, 94, 100, 97), (metrics.ComfortScore, metrics.EcoScore, metrics.SafetyScore, metrics.EfficiencyScore, metrics.OverallScore));

        var restored = new DrivingStyleTracker();
        // Restoring a capture with NaN idle time must still reproduce the original metrics; the
        // steering count is left out of the comparison below.
        restored.Restore(tracker.Capture() with { IdleSeconds = double.NaN, HarshSteeringCount = -2 });
        Assert.Equal(metrics with { HarshSteeringCount = 0 }, restored.Current with { HarshSteeringCount = 0 });
    }

    [Fact]
    public void JobSpeedDropsPausedAndInvalidSamplesAndClampsSpikes()
    {
        var tracker = new JobSpeedTracker();
        // 620 is above the cap and is recorded as 500.
        tracker.AddSample(620, paused: false);
        // The negative, paused and NaN samples must not lower the average or raise the maximum.
        tracker.AddSample(-10, paused: false);
        tracker.AddSample(100, paused: true);
        tracker.AddSample(double.NaN, paused: false);

        Assert.Equal((250.0, 500.0), (tracker.AverageSpeedKph, tracker.MaximumSpeedKph));

        // After a restore, a maximum of 900 reads back as the 500 cap, and the zero second field
        // leaves the single 60 km/h sample as the average.
        tracker.Restore(new JobSpeedTrackerState(1000, 0, 900));
        tracker.AddSample(60, paused: false);
        Assert.Equal((60.0, 500.0), (tracker.AverageSpeedKph, tracker.MaximumSpeedKph));
    }

    [Fact]
    public async Task DeviceKeysAreStablePerUserAndSurviveARestart()
    {
        using var data = new TestData();
        var store = data.Devices();
        var key = await store.GetDeviceKeyAsync("usr_1");
        await store.SaveAsync(new DeviceCredential("usr_1", "dev_1", DateTimeOffset.UnixEpoch));

        // A second store over the same directory stands in for a restart.
        var restarted = data.Devices();

        Assert.Equal(43, key.Length);
        Assert.Equal(key, await restarted.GetDeviceKeyAsync("usr_1"));
        // Each user gets a different key.
        Assert.NotEqual(key, await restarted.GetDeviceKeyAsync("usr_2"));
        Assert.Equal("dev_1", (await restarted.GetAsync("usr_1"))!.DeviceId);
    }

    [Fact]
    public async Task AnUnreadableDeviceStoreIsDeletedAndForgetsItsCredentials()
    {
        using var data = new TestData();
        // The file exists but is not in the protected format. The store must delete it and report
        // no credential rather than throw.
        await File.WriteAllTextAsync(data.PathOf("device.bin"), "kein Schutzformat");
        var store = data.Devices();

        Assert.Null(await store.GetAsync("usr_1"));
        Assert.False(File.Exists(data.PathOf("device.bin")));
    }

    [Fact]
    public void PluginInstallCopiesTheBundledFileAndBacksUpADifferentOne()
    {
        using var data = new TestData();
        var service = new ScsPluginInstallationService();
        var empty = Path.Combine(data.Directory, "leer");
        var outdated = Path.Combine(data.Directory, "alt");
        Directory.CreateDirectory(outdated);
        File.WriteAllText(Path.Combine(outdated, "scs-telemetry.dll"), "altes Plugin");
        var bundled = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "scs-plugin", "scs-telemetry.dll"));

        service.Install(new ScsGameInstallation("Euro Truck Simulator 2", empty, false, false, null, null));
        // The existing plugin here differs from the bundled one, so it is kept as a timestamped
        // backup before being overwritten.
        service.Install(new ScsGameInstallation("American Truck Simulator", outdated, true, false, null, null));

        Assert.Equal(bundled, File.ReadAllBytes(Path.Combine(empty, "scs-telemetry.dll")));
        Assert.Equal(bundled, File.ReadAllBytes(Path.Combine(outdated, "scs-telemetry.dll")));
        Assert.Equal("altes Plugin", File.ReadAllText(Assert.Single(Directory.GetFiles(outdated, "scs-telemetry.backup-*.dll"))));
        // An empty target gets the copy and no backup file.
        Assert.Single(Directory.GetFiles(empty));
    }

    [Fact]
    public void DiagnosticsTelemetryCheckPrefersNoGameThenErrorThenPipe()
    {
        // Without a running game the check is ready even when an error is passed.
        Assert.Equal("BEREIT", SystemDiagnosticsService.BuildTelemetryCheck(null, false, "Fehler").Status);
        // An error outranks the pipe state.
        Assert.Equal("FEHLER", SystemDiagnosticsService.BuildTelemetryCheck("Euro Truck Simulator 2", false, "Pipe kaputt").Status);
        Assert.Equal("WARNUNG", SystemDiagnosticsService.BuildTelemetryCheck("Euro Truck Simulator 2", false, null).Status);
        Assert.True(SystemDiagnosticsService.BuildTelemetryCheck("Euro Truck Simulator 2", true, null).IsHealthy);
    }

    [Fact]
    public void DiagnosticsSynchronizationTurnsStaleAt500EventsOrOneHour()
    {
        var now = DateTimeOffset.UnixEpoch.AddDays(1);
        Assert.Equal("AKTIV", SystemDiagnosticsService.BuildSynchronizationCheck(new(499, now.AddMinutes(-59), now), null, now).Status);
        // 500 pending events are stale even without any upload time.
        Assert.Equal("WARNUNG", SystemDiagnosticsService.BuildSynchronizationCheck(new(500, null, null), null, now).Status);
        // An age of exactly one hour already counts as stale, while 59 minutes does not.
        Assert.Equal("WARNUNG", SystemDiagnosticsService.BuildSynchronizationCheck(new(1, now.AddHours(-1), now), null, now).Status);
        Assert.Equal("OK", SystemDiagnosticsService.BuildSynchronizationCheck(new(0, null, null), null, now).Status);
        // An upload error makes the check unhealthy even with an empty queue.
        Assert.False(SystemDiagnosticsService.BuildSynchronizationCheck(new(0, null, null), "HTTP 500", now).IsHealthy);
    }
}
