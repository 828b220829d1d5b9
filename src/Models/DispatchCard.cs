/*
 * Holds one dispatch card mapped to camelCase JSON fields and derives German display strings from
 * it. Missing cities, cargo, resources, job data or alerts fall back to placeholder text instead
 * of blanks. The nested job state supplies the speed and remaining distance for the progress and
 * speed texts.
 */
namespace Pelretia.Telemetry.Models;

using System.Text.Json.Serialization;

/// <summary>
/// The last three parameters have defaults, so JSON without them gives a null job id, a non-free
/// drive and no source label.
/// </summary>
public sealed record DispatchCard(
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("contractId")] string ContractId,
	[property: JsonPropertyName("assignmentId")] string AssignmentId,
	[property: JsonPropertyName("lane")] string Lane,
	[property: JsonPropertyName("title")] string Title,
	[property: JsonPropertyName("sourceCity")] string SourceCity,
	[property: JsonPropertyName("destinationCity")] string DestinationCity,
	[property: JsonPropertyName("cargoName")] string CargoName,
	[property: JsonPropertyName("priority")] int Priority,
	[property: JsonPropertyName("status")] string Status,
	[property: JsonPropertyName("plannedStartAt")] DateTimeOffset PlannedStartAt,
	[property: JsonPropertyName("plannedDueAt")] DateTimeOffset PlannedDueAt,
	[property: JsonPropertyName("dispatcherNote")] string DispatcherNote,
	[property: JsonPropertyName("driver")] DispatchResourceOption Driver,
	[property: JsonPropertyName("vehicle")] DispatchResourceOption Vehicle,
	[property: JsonPropertyName("trailer")] DispatchResourceOption Trailer,
	[property: JsonPropertyName("job")] DispatchJobState Job,
	[property: JsonPropertyName("alerts")] IReadOnlyList<DispatchAlertItem> Alerts,
	[property: JsonPropertyName("alertSeverity")] string AlertSeverity,
	[property: JsonPropertyName("etaAt")] DateTimeOffset? EtaAt,
	[property: JsonPropertyName("jobId")] string? JobId = null,
	// Free-Drive-Marker: Spiel-Fahrten ohne PELRETIA-Auftrag werden hier markiert.
	[property: JsonPropertyName("isFreeDrive")] bool IsFreeDrive = false,
	// Optionale Kurzangabe zur Quelle der Fahrt.
	[property: JsonPropertyName("sourceLabel")] string? SourceLabel = null
)
{
	// The ?? operator only catches null, so an empty city string prints empty rather than "Offen".
	public string RouteText => $"{SourceCity ?? "Offen"}  →  {DestinationCity ?? "Offen"}";

	// Unlike the route, a cargo name that is empty or whitespace-only also counts as missing.
	public string CargoText => !string.IsNullOrWhiteSpace(CargoName) ? CargoName! : "Fracht noch offen";

	public string DriverText => Driver?.Label ?? "Noch kein Fahrer";

	public string VehicleText => Vehicle?.Label ?? "Lkw nicht zugewiesen";

	public string TrailerText => Trailer?.Label ?? "Auflieger nicht zugewiesen";

	// Both times are converted to the machine's local zone and formatted with the current
	// culture's short date-and-time pattern.
	public string ScheduleText => $"{PlannedStartAt.LocalDateTime:g}  →  {PlannedDueAt.LocalDateTime:g}";

	// Only the first alert's message is shown, and an empty list yields an empty string.
	public string AlertText => Alerts.FirstOrDefault()?.Message ?? string.Empty;

	public bool HasAlerts => Alerts.Count > 0;

	// N0 rounds, so 123.6 km becomes "124 km verbleibend". Without a job or distance, the raw
	// status is shown.
	public string ProgressText => Job?.RemainingDistanceKm is { } remaining
		? $"{remaining:N0} km verbleibend"
		: Status;

	// Shows a dash when there is no job or no speed value.
	public string SpeedText => Job?.CurrentSpeedKph is { } speed ? $"{speed:N0} km/h" : "—";

	/// <summary>
	/// Display-Label für die Quelle —
	/// „Freie SCS-Fahrt" bei einer Free-Drive-Fahrt,
	/// andernfalls Default „PELRETIA-Auftrag". Ist ein
	/// expliziter <see cref="SourceLabel"/> gesetzt, gewinnt dieser.
	/// </summary>
	public string SourceText => SourceLabel ?? (IsFreeDrive ? "Freie SCS-Fahrt" : "PELRETIA-Auftrag");
}
