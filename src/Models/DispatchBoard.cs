/*
 * Immutable records that shape a dispatch board for System.Text.Json, with DispatchBoard nesting a
 * summary, five card lanes and assignable resource lists under fixed camelCase keys.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// Each lane keeps its own JSON key, so renaming a property here leaves the serialized names
/// unchanged.
/// </summary>
public sealed record DispatchBoardLanes(
    [property: JsonPropertyName("planned")] IReadOnlyList<DispatchCard> Planned,
    [property: JsonPropertyName("ready")] IReadOnlyList<DispatchCard> Ready,
    [property: JsonPropertyName("underway")] IReadOnlyList<DispatchCard> Underway,
    [property: JsonPropertyName("attention")] IReadOnlyList<DispatchCard> Attention,
    [property: JsonPropertyName("completed")] IReadOnlyList<DispatchCard> Completed);

/// <summary>
/// LinkTargets defaults to null when a caller passes only the three resource lists.
/// </summary>
public sealed record DispatchResources(
    [property: JsonPropertyName("drivers")] IReadOnlyList<DispatchResourceOption> Drivers,
    [property: JsonPropertyName("vehicles")] IReadOnlyList<DispatchResourceOption> Vehicles,
    [property: JsonPropertyName("trailers")] IReadOnlyList<DispatchResourceOption> Trailers,
    [property: JsonPropertyName("linkTargets")] IReadOnlyList<DispatchResourceOption>? LinkTargets = null);

/// <summary>
/// GeneratedAt is a DateTimeOffset, so the timestamp keeps its UTC offset when serialized.
/// </summary>
public sealed record DispatchBoard(
    [property: JsonPropertyName("summary")] DispatchSummary Summary,
    [property: JsonPropertyName("lanes")] DispatchBoardLanes Lanes,
    [property: JsonPropertyName("resources")] DispatchResources Resources,
    [property: JsonPropertyName("canManage")] bool CanManage,
    [property: JsonPropertyName("generatedAt")] DateTimeOffset GeneratedAt);
