/*
 * Immutable snapshot of one in-progress job, holding its identity, route, cargo, timing, starting
 * odometer and tracker states.
 */
using System;

namespace Pelretia.Telemetry.Services;

/// <summary>
/// Driving defaults to null, so construction may omit it; any change needs a new instance, for
/// example through a with-expression.
/// </summary>
public sealed record ActiveJobState(
    Guid SessionId,
    Guid JobId,
    long Sequence,
    string UserId,
    string CompanyId,
    string Game,
    string SourceCity,
    string DestinationCity,
    string CargoName,
    double PlannedDistanceKm,
    DateTimeOffset StartedAt,
    DateTimeOffset LastSeenAt,
    double StartOdometerKm,
    JobSpeedTrackerState Speed,
    DrivingStyleTrackerState Driving = null);
