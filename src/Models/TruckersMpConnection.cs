/*
 * Immutable JSON-mapped record where only Status is required, and the ids, verification and sync
 * time default to null.
 */
using System;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// SteamId64 is held as a string, not a number, so its digits pass through JSON unchanged.
/// </summary>
public sealed record TruckersMpConnection(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("truckersmpId")] string? TruckersMpId = null,
    [property: JsonPropertyName("steamId64")] string? SteamId64 = null,
    [property: JsonPropertyName("verification")] string? Verification = null,
    [property: JsonPropertyName("lastSyncedAt")] DateTimeOffset? LastSyncedAt = null);
