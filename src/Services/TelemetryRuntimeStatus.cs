/*
 * Defines two immutable status records: a health report for JSON output, and a snapshot of
 * telemetry pipe, recording, upload and synchronization state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Utilities;
using Microsoft.Data.Sqlite;

namespace Pelretia.Telemetry.Services;

/// <summary>
/// The JsonPropertyName attributes fix the JSON keys, so renaming these properties leaves the
/// serialized output unchanged.
/// </summary>
public sealed record DispatchHealthStatus(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("requiredSchema")] string RequiredSchema,
    [property: JsonPropertyName("checks")] IReadOnlyDictionary<string, string> Checks);

/// <summary>
/// TelemetryError and SynchronizationError are optional and default to null when callers omit them.
/// </summary>
public sealed record TelemetryRuntimeStatus(
    bool PipeConnected,
    bool Recording,
    string Message,
    string? LastError,
    DateTimeOffset? LastUploadAt,
    int PendingEvents,
    int LastBatchUploaded,
    bool IsSynchronizing,
    string? TelemetryError = null,
    string? SynchronizationError = null);
