/*
 * Maps one application entry from JSON using the camelCase keys in its attributes, and adds a
 * German display label for its status.
 */
using System;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record ApplicationListItem(
    [property: JsonPropertyName("id")]           string          Id,
    [property: JsonPropertyName("status")]       string          Status,
    [property: JsonPropertyName("rating")]       int?            Rating,
    [property: JsonPropertyName("submittedAt")]  DateTimeOffset? SubmittedAt,
    [property: JsonPropertyName("createdAt")]    DateTimeOffset  CreatedAt,
    [property: JsonPropertyName("applicant")]    ApplicationApplicant Applicant)
{
    /// <summary>
    /// Only the four exact uppercase codes are translated; any other value, including "submitted"
    /// in lower case, is shown as received.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "SUBMITTED" => "Eingereicht",
        "ACCEPTED" => "Angenommen",
        "REJECTED" => "Abgelehnt",
        "WITHDRAWN" => "Zurückgezogen",
        _ => Status
    };
}
