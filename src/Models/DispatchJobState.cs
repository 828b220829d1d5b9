namespace Pelretia.Telemetry.Models;

using System.Text.Json.Serialization;

/// <summary>
/// DTO für den letzten bekannten Zustand eines auf diese Tour verlinkten Jobs.
/// </summary>
public sealed record DispatchJobState(
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("status")] string Status,
	[property: JsonPropertyName("currentSpeedKph")] decimal? CurrentSpeedKph,
	[property: JsonPropertyName("remainingDistanceKm")] decimal? RemainingDistanceKm,
	[property: JsonPropertyName("lastTelemetryAt")] DateTimeOffset? LastTelemetryAt,
	[property: JsonPropertyName("progressPercent")] int ProgressPercent
);
