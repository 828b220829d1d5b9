/*
 * Small records for the nested objects inside job, contract assignment, application and ranking
 * responses, each bound to its camelCase JSON field names.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record JobDriver(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("displayName")] string DisplayName);

/// <summary>
/// Same fields as JobDriver but a distinct type, so a value of one cannot be passed where the other
/// is expected.
/// </summary>
public sealed record JobDetailDriver(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("displayName")] string DisplayName);

public sealed record JobDetailDevice(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name);

/// <summary>
/// The contract behind a dispatch assignment, shared by job rows and the driver's active contract.
/// </summary>
public sealed record AssignedContract(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("dueAt")] DateTimeOffset DueAt);

/// <summary>
/// Same shape as ActiveContractDetails, and both wrap the shared AssignedContract, yet they stay
/// separate types.
/// </summary>
public sealed record JobContractAssignment(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("contract")] AssignedContract Contract);

/// <summary>
/// The driver's currently accepted contract, shown by the in-game overlay.
/// </summary>
public sealed record ActiveContractDetails(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("contract")] AssignedContract Contract);

/// <summary>
/// AvatarUrl and Email are nullable; the other two are declared non-nullable.
/// </summary>
public sealed record ApplicationApplicant(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("avatarUrl")] string? AvatarUrl,
    [property: JsonPropertyName("email")] string? Email);

/// <summary>
/// A period given by its two bounds, From and To.
/// </summary>
public sealed record RankingRange(
    [property: JsonPropertyName("from")] DateTimeOffset From,
    [property: JsonPropertyName("to")] DateTimeOffset To);
