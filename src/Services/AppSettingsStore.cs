using System.IO;
using System.Text.Json;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Utilities;

namespace Pelretia.Telemetry.Services;

/// <summary>
/// The settings as one JSON file. A missing or unreadable file gives the defaults.
/// </summary>
public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public AppSettingsStore(string path)
    {
        _path = path;
        try
        {
            Current = File.Exists(path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions) ?? new() : new();
        }
        catch (JsonException)
        {
            Current = new();
        }
    }

    public AppSettings Current { get; private set; }

    /// <summary>
    /// Saves first and only then shows the new value in Current, so a failed save leaves Current
    /// as it was.
    /// </summary>
    public async Task UpdateAsync(Func<AppSettings, AppSettings> update)
    {
        await _writeLock.WaitAsync();
        try
        {
            var next = update(Current);
            await AtomicFile.WriteAllBytesAsync(_path, JsonSerializer.SerializeToUtf8Bytes(next, JsonOptions));
            Current = next;
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
