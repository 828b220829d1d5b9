/*
 * Records that the contracts API's JSON deserializes into: contract rows, contract templates and
 * contract comments. Each positional property is bound to a fixed camelCase JSON name by
 * JsonPropertyName, so renaming a C# parameter does not change which field it reads. Nullable
 * types mark fields that may be absent or null.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// One contract of the paged contracts list. CurrentUserAssignmentStatus is null when the signed-in
/// user holds no assignment on it.
/// </summary>
public sealed record ContractListItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("sourceCity")] string SourceCity,
    [property: JsonPropertyName("destinationCity")] string DestinationCity,
    [property: JsonPropertyName("cargoName")] string CargoName,
    [property: JsonPropertyName("plannedDistanceKm")] decimal PlannedDistanceKm,
    [property: JsonPropertyName("reward")] decimal? Reward,
    [property: JsonPropertyName("currentUserAssignmentStatus")] string? CurrentUserAssignmentStatus);

/// <summary>
/// A template row; DueInDays is a relative day count, whereas the contract behind an assignment
/// carries an absolute DueAt.
/// </summary>
public sealed record ContractTemplateListItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("sourceCity")] string SourceCity,
    [property: JsonPropertyName("destinationCity")] string DestinationCity,
    [property: JsonPropertyName("cargoName")] string CargoName,
    [property: JsonPropertyName("plannedDistanceKm")] decimal PlannedDistanceKm,
    [property: JsonPropertyName("reward")] decimal? Reward,
    [property: JsonPropertyName("dueInDays")] int DueInDays);

/// <summary>
/// One comment on a contract; AuthorName may be null, and IsInternal is a flag taken as the server
/// sends it.
/// </summary>
public sealed record ContractCommentListItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("isInternal")] bool IsInternal,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("authorName")] string? AuthorName);
