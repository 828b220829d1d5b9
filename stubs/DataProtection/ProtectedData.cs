// Stand-in for the Windows data-protection API (System.Security.Cryptography.ProtectedData), which
// exists only on Windows. The tests compile it in place of the package so that the program's
// token stores run on Linux. Reversible, keyed per user, and it throws CryptographicException on
// data it did not write. It is not a security boundary.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    const int NonceSize = 12;
    const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("Die Daten wurden nicht von diesem Schutz geschrieben.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        // A wrong key, entropy or tampered data fails the tag check with a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    static byte[] Key(DataProtectionScope scope) => SHA256.HashData(Encoding.UTF8.GetBytes(
        scope == DataProtectionScope.CurrentUser ? $"user:{Environment.MachineName}:{Environment.UserName}" : $"machine:{Environment.MachineName}"));
}
