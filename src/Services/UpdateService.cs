namespace Pelretia.Telemetry.Services;

public sealed record ApiCompatibilityInfo(string ApiVersion, string MinimumClientVersion, IReadOnlyList<string> Capabilities);

public sealed record UpdateManifest(string Version);

public sealed record UpdateCheckResult(bool IsAvailable, string CurrentVersion, UpdateManifest? Manifest);

public sealed record UpdateDownloadProgress(string Message, int? Percent, long BytesReceived, long? TotalBytes);

/// <summary>
/// Asks the API for its compatibility and the newest release, and installs that release.
/// </summary>
public sealed class UpdateService(DesktopApiClient api, string dataDirectory) : IDisposable
{
    public Task<ApiCompatibilityInfo> GetApiCompatibilityAsync(CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task DownloadAndLaunchAsync(
        UpdateManifest manifest,
        IReadOnlyList<string> restartArguments,
        CancellationToken cancellationToken,
        IProgress<UpdateDownloadProgress>? progress = null) =>
        throw new NotImplementedException();

    public void Dispose()
    {
    }
}
