/*
 * TruckersMpServerResponse nests a list of TruckersMpServer entries, a source string and an
 * ExternalDataMeta block, each mapped to camelCase JSON keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// Players, MaximumPlayers and Queue are plain ints with no bounds checked.
/// </summary>
public sealed record TruckersMpServer(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("game")] string Game,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("online")] bool Online,
    [property: JsonPropertyName("players")] int Players,
    [property: JsonPropertyName("maximumPlayers")] int MaximumPlayers,
    [property: JsonPropertyName("queue")] int Queue);

/// <summary>
/// FetchedAt is non-nullable, so a missing value deserializes to default(DateTimeOffset) rather
/// than null.
/// </summary>
public sealed record ExternalDataMeta(
    [property: JsonPropertyName("cacheHit")] bool CacheHit,
    [property: JsonPropertyName("stale")] bool Stale,
    [property: JsonPropertyName("fetchedAt")] DateTimeOffset FetchedAt);

public sealed record TruckersMpServerResponse(
    [property: JsonPropertyName("data")] IReadOnlyList<TruckersMpServer> Data,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("meta")] ExternalDataMeta Meta);
