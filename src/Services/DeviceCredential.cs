namespace Pelretia.Telemetry.Services;

/// <summary>
/// The device registration the server issued to one user on this installation.
/// </summary>
public sealed record DeviceCredential(string UserId, string DeviceId, DateTimeOffset RegisteredAt);

public sealed record DeviceCredentialBundle(string InstallationKey, Dictionary<string, DeviceCredential> Accounts);
