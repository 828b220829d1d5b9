using System.IO;
using System.Security.Cryptography;
using System.Text;
using Pelretia.Telemetry.Utilities;

namespace Pelretia.Telemetry.Services;

/// <summary>
/// One string in one file, protected with the Windows data-protection API for the current user.
/// Unprotecting data of another user or another machine throws CryptographicException.
/// </summary>
public sealed class SecureTokenStore(string path)
{
    public async Task<string?> ReadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path)) return null;
        var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken);
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser));
    }

    public Task SaveAsync(string value, CancellationToken cancellationToken = default) =>
        AtomicFile.WriteAllBytesAsync(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser), cancellationToken);

    public void Delete() => File.Delete(path);
}
