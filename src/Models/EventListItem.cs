/*
 * Holds one event as read from JSON and adds German display strings for its source, route,
 * participant count, the current user's attendance and their result. Each computed property reads
 * only the record's own fields and is recalculated on every access.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record EventListItem(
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
    [property: JsonPropertyName("voiceUrl")] string? VoiceUrl,
    [property: JsonPropertyName("confirmedParticipants")] int ConfirmedParticipants,
    [property: JsonPropertyName("myAttendance")] string? MyAttendance,
    [property: JsonPropertyName("myDistanceKm")] decimal MyDistanceKm,
    [property: JsonPropertyName("myCompletedJobs")] int MyCompletedJobs,
    [property: JsonPropertyName("evaluationCompletedAt")] DateTimeOffset? EvaluationCompletedAt,
    [property: JsonPropertyName("source")] string Source)
{
    /// <summary>
    /// Only the exact, case-sensitive value LOCAL counts as local; any other source is labelled as
    /// external.
    /// </summary>
    public bool IsLocal => Source == "LOCAL";
    public string SourceLabel => IsLocal ? "FIRMENKONVOI" : "TRUCKERSMP";

    public string Route
    {
        get
        {
            // One filled end is enough to show a route, e.g. Departure "Berlin" and Destination
            // null give "Berlin → —"; the dash replaces only null, not blank text.
            if (!string.IsNullOrWhiteSpace(Departure) || !string.IsNullOrWhiteSpace(Destination))
            {
                return $"{Departure ?? "—"} → {Destination ?? "—"}";
            }

            return "Route noch nicht angegeben";
        }
    }

    /// <summary>
    /// With 12 confirmed and a limit of 20 this reads "12 / 20 zugesagt"; without a limit only the
    /// count is shown.
    /// </summary>
    public string ParticipantSummary => MaximumParticipants is { } maximum
        ? $"{ConfirmedParticipants} / {maximum} zugesagt"
        : $"{ConfirmedParticipants} zugesagt";

    /// <summary>
    /// Null and unrecognised codes both fall to the no-response label.
    /// </summary>
    public string AttendanceLabel => MyAttendance switch
    {
        "CONFIRMED" => "Du bist dabei",
        "UNSURE" => "Du bist unsicher",
        "DECLINED" => "Du hast abgesagt",
        "ATTENDED" => "Teilnahme gewertet",
        "ABSENT" => "Nicht teilgenommen",
        _ => "Noch keine Rückmeldung"
    };

    /// <summary>
    /// Distance and jobs appear only once an evaluation time exists; N0 rounds to whole kilometres,
    /// so 1234.6 shows as 1,235 in an English culture.
    /// </summary>
    public string ResultSummary => EvaluationCompletedAt is null
        ? "Auswertung nach dem Konvoi"
        : $"{MyDistanceKm:N0} km · {MyCompletedJobs} Fahrt(en)";
}
