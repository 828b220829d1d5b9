/*
 * Tests for the update service, run against a FakeApi: reading API compatibility, offering only
 * newer releases, and downloading the installer. Each test builds a fresh service in its own
 * temporary directory. An installer whose hash fails the check must be deleted before any launch.
 * A passing download must land under a versioned name and report full progress.
 */
using System.Net;
using System.Security.Cryptography;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// 200,000 installer bytes that cycle through 0 to 255.
    /// </summary>
    static readonly byte[] Installer = [.. Enumerable.Range(0, 200_000).Select(i => (byte)i)];

    /// <summary>
    /// The caller owns the returned TestData and disposes it with a using declaration.
    /// </summary>
    static async Task<(UpdateService Updates, FakeApi Api, TestData Data)> CreateAsync()
    {
        var data = new TestData();
        var api = new FakeApi();
        var client = new DesktopApiClient(await data.SettingsAsync(), data.Sessions(), api);
        return (new UpdateService(client, data.Directory), api, data);
    }

    [Fact]
    public async Task CompatibilityComesFromTheVersionRoute()
    {
        var (updates, api, data) = await CreateAsync();
        using var _ = data;
        api.On("GET version", new { apiVersion = "1.20.0", minimumClientVersion = "1.18.0", capabilities = new[] { "live-fleet-map" } });

        var info = await updates.GetApiCompatibilityAsync(CancellationToken.None);

        Assert.Equal(("1.20.0", "1.18.0"), (info.ApiVersion, info.MinimumClientVersion));
        Assert.Equal(["live-fleet-map"], info.Capabilities);
    }

    /// <summary>
    /// The running version is 1.20.2. Versions are compared by number, not as text: 1.9.9 sorts
    /// above 1.20.2 as a string, yet it is not offered.
    /// </summary>
    [Theory]
    [InlineData("1.21.0", true)]
    [InlineData("1.20.2", false)]
    [InlineData("1.9.9", false)]
    public async Task OnlyANewerReleaseIsOffered(string version, bool available)
    {
        var (updates, api, data) = await CreateAsync();
        using var _ = data;
        // Only the version field decides here; the download fields are not checked.
        api.On("GET updates/latest", new { version, downloadUrl = "updates/files/x.msi", sha256 = "00", size = 1 });

        var result = await updates.CheckAsync();

        Assert.Equal(available, result.IsAvailable);
        Assert.Equal("1.20.2", result.CurrentVersion);
        Assert.Equal(available ? version : null, result.Manifest?.Version);
    }

    [Fact]
    public async Task ADownloadThatFailsTheCheckIsDeletedAndNeverLaunched()
    {
        var (updates, api, data) = await CreateAsync();
        using var _ = data;
        // Returning an HttpResponseMessage makes FakeApi pass the raw installer bytes through
        // unchanged.
        api.On("GET updates/files/setup.msi", _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) });
        // The hash of the bytes 1, 2, 3 cannot match the installer, so the check must fail.
        var tampered = new UpdateManifest("1.21.0", "updates/files/setup.msi", Convert.ToHexString(SHA256.HashData([1, 2, 3])), Installer.Length);

        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAndLaunchAsync(tampered, ["--updated"], CancellationToken.None));

        // No installer is left, and no install log, which msiexec would have started.
        Assert.Empty(Directory.GetFiles(data.PathOf("updates")));
    }

    [Fact]
    public async Task ADownloadThatPassesTheCheckIsKeptWithProgressUpToItsSize()
    {
        // On Windows the launch would really start msiexec; there the download path is left to the
        // failing-check test.
        if (OperatingSystem.IsWindows()) return;
        var (updates, api, data) = await CreateAsync();
        using var _ = data;
        api.On("GET updates/files/setup.msi", _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) });
        // The expected hash is given in lowercase hex, so the check must accept either case.
        var manifest = new UpdateManifest("1.21.0", "updates/files/setup.msi", Convert.ToHexString(SHA256.HashData(Installer)).ToLowerInvariant(), Installer.Length);
        var reports = new List<UpdateDownloadProgress>();

        // The launch itself needs Windows (cmd and msiexec); on this machine only that step may fail.
        var error = await Record.ExceptionAsync(() => updates.DownloadAndLaunchAsync(manifest, ["--updated"], CancellationToken.None, new SyncProgress(reports.Add)));

        Assert.IsNotType<InvalidDataException>(error);
        // The kept file is named after the manifest version inside the updates folder.
        Assert.Equal(Installer, File.ReadAllBytes(data.PathOf("updates/PELRETIA-Dispatch-1.21.0.msi")));
        // The last report is 100 percent, with bytes received equal to the total size.
        Assert.Equal(new UpdateDownloadProgress("Update wird heruntergeladen", 100, Installer.Length, Installer.Length), reports[^1]);
    }

    /// <summary>
    /// Reports on the calling thread, so the list is complete when the download returns;
    /// Progress&lt;T&gt; would post each report to the captured context instead.
    /// </summary>
    sealed class SyncProgress(Action<UpdateDownloadProgress> report) : IProgress<UpdateDownloadProgress>
    {
        public void Report(UpdateDownloadProgress value) => report(value);
    }
}
