/*
 * Immutable dispatch view models for System.Text.Json. Each positional parameter carries a
 * property-targeted JsonPropertyName, so the generated properties serialize under fixed camelCase
 * names regardless of the serializer's naming policy.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// The last two counts have defaults of zero, so existing constructor calls with eight arguments
/// still compile. They must stay at the end of the parameter list because C# requires optional
/// parameters to follow the required ones.
/// </summary>
public sealed record LiveDispatchOverview(
    [property: JsonPropertyName("drivers")] IReadOnlyList<LiveDriverItem> Drivers,
    [property: JsonPropertyName("recordingJobs")] int RecordingJobs,
    [property: JsonPropertyName("activeDrivers")] int ActiveDrivers,
    [property: JsonPropertyName("staleDrivers")] int StaleDrivers,
    [property: JsonPropertyName("longRunningJobs")] int LongRunningJobs,
    [property: JsonPropertyName("unassignedJobs")] int UnassignedJobs,
    [property: JsonPropertyName("alerts")] int Alerts,
    [property: JsonPropertyName("generatedAt")] DateTimeOffset GeneratedAt,
    [property: JsonPropertyName("companyDrivers")] int CompanyDrivers = 0,
    [property: JsonPropertyName("offlineDrivers")] int OfflineDrivers = 0);

/// <summary>
/// Has no defaults, so every caller must supply all eight counts in order.
/// </summary>
public sealed record DispatchSummary(
    [property: JsonPropertyName("openContracts")] int OpenContracts,
    [property: JsonPropertyName("planned")] int Planned,
    [property: JsonPropertyName("ready")] int Ready,
    [property: JsonPropertyName("underway")] int Underway,
    [property: JsonPropertyName("attention")] int Attention,
    [property: JsonPropertyName("completed")] int Completed,
    [property: JsonPropertyName("activeDrivers")] int ActiveDrivers,
    [property: JsonPropertyName("availableVehicles")] int AvailableVehicles);

/// <summary>
/// MemberId is optional and stays null unless a caller passes it.
/// </summary>
public sealed record DispatchResourceOption(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("detail")] string Detail,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("memberId")] string? MemberId = null);

/// <summary>
/// Code and Severity are plain strings that this record does not restrict to any set of values.
/// </summary>
public sealed record DispatchAlertItem(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("message")] string Message);
