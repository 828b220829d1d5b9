using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace Pelretia.Telemetry.Services;

public sealed record ApiCompatibilityInfo(string ApiVersion, string MinimumClientVersion, IReadOnlyList<string> Capabilities);

/// <summary>
/// The newest release as the API describes it. DownloadUrl is relative to the API base URL; Sha256
/// (hex) and Size describe the installer, so a download is checked before anything runs it.
/// </summary>
public sealed record UpdateManifest(string Version, string DownloadUrl, string Sha256, long Size);

public sealed record UpdateCheckResult(bool IsAvailable, string CurrentVersion, UpdateManifest? Manifest);

public sealed record UpdateDownloadProgress(string Message, int? Percent, long BytesReceived, long? TotalBytes);

/// <summary>
/// Asks the API for its compatibility and the newest release, and installs that release.
/// </summary>
public sealed class UpdateService(DesktopApiClient api, string dataDirectory) : IDisposable
{
    public Task<ApiCompatibilityInfo> GetApiCompatibilityAsync(CancellationToken cancellationToken = default) =>
        api.GetPublicAsync<ApiCompatibilityInfo>("version", cancellationToken);

    /// <summary>
    /// Only a strictly newer release counts as available; the same or an older one (a rollback on
    /// the server) is never offered.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var manifest = await api.GetPublicAsync<UpdateManifest>("updates/latest", cancellationToken);
        var available = Version.Parse(manifest.Version) > Version.Parse(AppInfo.CurrentVersion);
        return new UpdateCheckResult(available, AppInfo.CurrentVersion, available ? manifest : null);
    }

    /// <summary>
    /// Downloads the installer into the data directory's "updates" folder and checks its size and
    /// SHA-256 against the manifest. A download that fails the check, or is cancelled or broken
    /// off, is deleted and never started. A good one is handed to the Windows Installer, which
    /// writes updates/install-*.log; once msiexec has ended, whether it installed or not, the
    /// program is started again with the restart arguments.
    /// </summary>
    public async Task DownloadAndLaunchAsync(
        UpdateManifest manifest,
        IReadOnlyList<string> restartArguments,
        CancellationToken cancellationToken,
        IProgress<UpdateDownloadProgress>? progress = null)
    {
        var directory = Path.Combine(dataDirectory, "updates");
        Directory.CreateDirectory(directory);
        // The version was parsed by CheckAsync, so it holds only digits and dots.
        var installer = Path.Combine(directory, $"PELRETIA-Dispatch-{manifest.Version}.msi");
        try
        {
            await DownloadVerifiedAsync(manifest, installer, cancellationToken, progress);
        }
        catch
        {
            File.Delete(installer);
            throw;
        }

        var log = Path.Combine(directory, $"install-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        var program = Environment.ProcessPath ?? throw new InvalidOperationException("Der Programmpfad ist unbekannt.");
        var arguments = string.Concat(restartArguments.Select(argument => $" \"{argument}\""));
        // msiexec cannot start the program afterwards, so a hidden cmd waits for it and then starts
        // the program. /s strips only the outer quotes, so the quoted paths inside stay intact.
        var command = $"start \"\" /wait msiexec.exe /i \"{installer}\" /passive /norestart /l*v \"{log}\" & start \"\" \"{program}\"{arguments}";
        using var process = Process.Start(new ProcessStartInfo("cmd.exe", $"/s /c \"{command}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException("Der Windows Installer konnte nicht gestartet werden.");
    }

    private async Task DownloadVerifiedAsync(
        UpdateManifest manifest,
        string installer,
        CancellationToken cancellationToken,
        IProgress<UpdateDownloadProgress>? progress)
    {
        const string message = "Update wird heruntergeladen";
        using var response = await api.GetPublicResponseAsync(manifest.DownloadUrl, cancellationToken);
        // Percent is only reported together with a total, which the progress display relies on.
        long? total = response.Content.Headers.ContentLength ?? (manifest.Size > 0 ? manifest.Size : null);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var target = File.Create(installer))
        {
            var buffer = new byte[81920];
            long received = 0;
            int? lastPercent = null;
            progress?.Report(new UpdateDownloadProgress(message, total is null ? null : 0, 0, total));
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                hash.AppendData(buffer, 0, read);
                received += read;
                int? percent = total > 0 ? (int)Math.Min(100, received * 100 / total.Value) : null;
                // Reports only when the percent moves, so a large download does not flood the UI.
                if (percent is null || percent != lastPercent)
                    progress?.Report(new UpdateDownloadProgress(message, percent, received, total));
                lastPercent = percent;
            }

            if (received != manifest.Size
                || !Convert.ToHexString(hash.GetHashAndReset()).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Das heruntergeladene Update stimmt nicht mit der Prüfsumme überein und wurde verworfen.");
        }
    }

    /// <summary>
    /// Holds nothing of its own: the API client belongs to the caller that handed it in.
    /// </summary>
    public void Dispose()
    {
    }
}
