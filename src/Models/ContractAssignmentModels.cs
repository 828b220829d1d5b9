/*
 * Immutable records that System.Text.Json maps from camelCase JSON keys, describing an assignment
 * count, a single job's status and telemetry, and a member's identity; the `property:` target puts
 * each name attribute on the generated property, where the serializer reads it.
 */
namespace Pelretia.Telemetry.Models;

using System.Text.Json.Serialization;

public sealed record ContractCount(
    [property: JsonPropertyName("assignments")] int Assignments);

public sealed record ContractAssignmentJob(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("currentSpeedKph")] decimal? CurrentSpeedKph,
    [property: JsonPropertyName("remainingDistanceKm")] decimal? RemainingDistanceKm,
    [property: JsonPropertyName("lastTelemetryAt")] DateTimeOffset? LastTelemetryAt,
    [property: JsonPropertyName("riskLevel")] string RiskLevel);

public sealed record ContractAssignmentMember(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("displayName")] string DisplayName);
