/*
 * Immutable event record that System.Text.Json fills from camelCase JSON keys through its
 * positional constructor, with two computed read-only strings for showing the route and the DLC
 * requirement.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// Only Id, Name and StartsAt are declared non-nullable; every other field may come back null and
/// callers must handle that.
/// </summary>
public sealed record EventDetail(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("game")] string? Game,
    [property: JsonPropertyName("server")] string? Server,
    [property: JsonPropertyName("meetupLocation")] string? MeetupLocation,
    [property: JsonPropertyName("departure")] string? Departure,
    [property: JsonPropertyName("destination")] string? Destination,
    [property: JsonPropertyName("meetupAt")] DateTimeOffset? MeetupAt,
    [property: JsonPropertyName("startsAt")] DateTimeOffset StartsAt,
    [property: JsonPropertyName("endsAt")] DateTimeOffset? EndsAt,
    [property: JsonPropertyName("maximumParticipants")] int? MaximumParticipants,
    [property: JsonPropertyName("requiredDlcs")] IReadOnlyList<string>? RequiredDlcs,
    [property: JsonPropertyName("rulesMarkdown")] string? RulesMarkdown,
    [property: JsonPropertyName("voiceUrl")] string? VoiceUrl,
    [property: JsonPropertyName("evaluationCompletedAt")] DateTimeOffset? EvaluationCompletedAt,
    [property: JsonPropertyName("attendances")] IReadOnlyList<EventAttendanceListItem>? Attendances)
{
    /// <summary>
    /// Each missing end becomes an em dash, so Departure "A" with a null Destination gives "A → —".
    /// </summary>
    public string Route => $"{Departure ?? "—"} → {Destination ?? "—"}";
    /// <summary>
    /// Null and empty lists both fall back to the German placeholder; otherwise entries keep list
    /// order, so ["X", "Y"] becomes "X, Y".
    /// </summary>
    public string RequiredDlcsLabel => RequiredDlcs is { Count: > 0 }
        ? string.Join(", ", RequiredDlcs)
        : "Keine DLC-Vorgabe";
}
