/*
 * Immutable record for one driver absence entry, read from JSON through the camelCase names on
 * each property. The two computed properties turn the raw Type and Status codes into German
 * display labels, and any code they don't know passes through unchanged.
 */
using System;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// Antrags-/Abwesenheitseintrag eines Fahrers (Urlaub, Krank, Nicht verfügbar, Sonstiges)
/// mit Status und Zeitraum.
/// </summary>
public sealed record DriverAbsenceItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("memberId")] string MemberId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("startsAt")] DateTimeOffset StartsAt,
    [property: JsonPropertyName("endsAt")] DateTimeOffset EndsAt,
    [property: JsonPropertyName("note")] string Note)
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "vacation" in lower case falls to the default arm
    /// and is shown as it stands.
    /// </summary>
    public string TypeLabel => Type switch
    {
        "VACATION" => "Urlaub",
        "SICK" => "Krank",
        "UNAVAILABLE" => "Nicht verfügbar",
        "OTHER" => "Sonstiges",
        _ => Type
    };

    /// <summary>
    /// Uses the same passthrough rule as TypeLabel, so a null Status also yields null.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "PLANNED" => "Beantragt",
        "APPROVED" => "Bestätigt",
        "CANCELLED" => "Storniert",
        _ => Status
    };
}
