/*
 * Keeps each user's device credential and a random installation key in one JSON bundle inside a
 * secure token store. Every public method first calls LoadAsync, which reads the bundle once and
 * caches it. If the stored data fails to decrypt or parse, LoadAsync deletes it and starts a fresh
 * bundle.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Pelretia.Telemetry.Services;

public sealed class DeviceCredentialStore(SecureTokenStore secureStore)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Once set, later calls reuse this instance and never read the store again.
    /// </summary>
    private DeviceCredentialBundle? _bundle;

    public async Task<DeviceCredential?> GetAsync(string userId, CancellationToken cancellationToken = default)
    {
        var bundle = await LoadAsync(cancellationToken);
        return bundle.Accounts.GetValueOrDefault(userId);
    }

    public async Task<string> GetDeviceKeyAsync(string userId, CancellationToken cancellationToken = default)
    {
        var bundle = await LoadAsync(cancellationToken);
        // Hashing the installation key with the user id gives each user a distinct key that
        // repeats for the same bundle.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(bundle.InstallationKey + ":" + userId));
        // URL-safe Base64 without padding: the 32 hash bytes become 43 characters.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public async Task SaveAsync(DeviceCredential credential, CancellationToken cancellationToken = default)
    {
        var bundle = await LoadAsync(cancellationToken);
        // Replaces any existing credential for that user, then the whole bundle is rewritten.
        bundle.Accounts[credential.UserId] = credential;
        await secureStore.SaveAsync(JsonSerializer.Serialize(bundle, JsonOptions), cancellationToken);
    }

    private async Task<DeviceCredentialBundle> LoadAsync(CancellationToken cancellationToken)
    {
        if (_bundle is not null) return _bundle;
        try
        {
            var json = await secureStore.ReadAsync(cancellationToken);
            _bundle = json is null ? null : JsonSerializer.Deserialize<DeviceCredentialBundle>(json, JsonOptions);
        }
        catch (CryptographicException)
        {
            // Leaves _bundle null so a new bundle is created below.
            secureStore.Delete();
        }
        catch (JsonException)
        {
            secureStore.Delete();
        }

        _bundle ??= new DeviceCredentialBundle(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), new Dictionary<string, DeviceCredential>());
        return _bundle;
    }
}
