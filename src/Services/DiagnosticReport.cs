/*
 * Immutable records hold a diagnostic snapshot made of environment details, per-component checks
 * and an offline queue summary, plus the API readiness reply.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Services;

public sealed record DiagnosticCheck(string Component, string Status, string Detail, bool IsHealthy);

public sealed record DiagnosticReport(
    DateTimeOffset CreatedAt,
    string ClientVersion,
    string ApiBaseUrl,
    string OperatingSystem,
    string Runtime,
    string Summary,
    IReadOnlyList<DiagnosticCheck> Checks,
    OfflineQueueSummary Queue);

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, so System.Text.Json
/// maps these camelCase keys.
/// </summary>
public sealed record ApiReadyStatus(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("apiVersion")] string ApiVersion,
    [property: JsonPropertyName("checks")] IReadOnlyDictionary<string, string> Checks);
