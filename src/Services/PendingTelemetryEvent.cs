/*
 * Immutable records describing one pending telemetry event and a queue summary.
 */
using System;

namespace Pelretia.Telemetry.Services;

public sealed record PendingTelemetryEvent(
    Guid Id,
    long Sequence,
    string Payload,
    DateTimeOffset CreatedAt);

/// <summary>
/// Nullable timestamps let a summary carry no event times.
/// </summary>
public sealed record OfflineQueueSummary(
    int Count,
    DateTimeOffset? OldestEventAt,
    DateTimeOffset? NewestEventAt);
