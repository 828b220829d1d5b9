using System;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// Eigenständiger Werkstattvorgang, wie ihn das Backend als JSON liefert.
/// </summary>
/// <param name="Id">Vorgangs-ID.</param>
/// <param name="AssetId">Fahrzeug- bzw. Anbaugeräte-ID.</param>
/// <param name="AssetType">Asset-Art; <c>null</c> bei
/// Werkstattvorgängen ohne genauere Zuordnung.</param>
/// <param name="AssetLabel">Anzeige-Bezeichnung.</param>
/// <param name="ScheduleId">Verknüpfte Wartungspflicht bzw. Wartungs-
/// serie; <c>null</c> bei einfachen Schadmeldungen.</param>
/// <param name="ScheduleTitle">Titel des verknüpften Eintrags.</param>
/// <param name="Type">Vorgangsart: MAINTENANCE, REPAIR, DAMAGE,
/// INSPECTION oder sonstige.</param>
/// <param name="Status">Lebenszyklus: REPORTED, PLANNED,
/// IN_PROGRESS, COMPLETED, CANCELLED.</param>
/// <param name="Priority">LOW, NORMAL, HIGH, CRITICAL.</param>
/// <param name="Title">Kurztitel.</param>
/// <param name="Description">Beschreibung bzw. Schadensbild.</param>
/// <param name="WorkshopName">Werkstatt bzw. Dienstleister.</param>
/// <param name="OdometerKm">Kilometerstand bei Meldung bzw. Reparatur.</param>
/// <param name="EstimatedCost">Kostenvoranschlag; in der Anzeige wird
/// <paramref name="ActualCost"/> bevorzugt.</param>
/// <param name="ActualCost">Endrechnung.</param>
/// <param name="PlannedAt">Gewünschter Termin bzw. Wartungsfälligkeit.</param>
/// <param name="DueAt">Wann der Vorgang spätestens erledigt sein soll.</param>
/// <param name="StartedAt">Reparatur begann.</param>
/// <param name="CompletedAt">Vorgang erledigt.</param>
/// <param name="ReportedAt">Erstellungszeitpunkt.</param>
/// <param name="ReportedBy">Meldender Login bzw. Erstellungslogin.</param>
/// <param name="DueState">Fälligkeitszustand, z. B. OVERDUE.</param>
/// <remarks>
/// Neben den Rohdaten trägt der Datensatz abgeleitete Anzeige-Eigenschaften,
/// die rein präsentationsbezogen sind.
/// </remarks>
public sealed record WorkshopOrderItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("assetId")] string AssetId,
    [property: JsonPropertyName("assetType")] string? AssetType,
    [property: JsonPropertyName("assetLabel")] string AssetLabel,
    [property: JsonPropertyName("scheduleId")] string? ScheduleId,
    [property: JsonPropertyName("scheduleTitle")] string? ScheduleTitle,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("priority")] string Priority,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("workshopName")] string? WorkshopName,
    [property: JsonPropertyName("odometerKm")] decimal? OdometerKm,
    [property: JsonPropertyName("estimatedCost")] decimal? EstimatedCost,
    [property: JsonPropertyName("actualCost")] decimal? ActualCost,
    [property: JsonPropertyName("plannedAt")] DateTimeOffset? PlannedAt,
    [property: JsonPropertyName("dueAt")] DateTimeOffset? DueAt,
    [property: JsonPropertyName("startedAt")] DateTimeOffset? StartedAt,
    [property: JsonPropertyName("completedAt")] DateTimeOffset? CompletedAt,
    [property: JsonPropertyName("reportedAt")] DateTimeOffset ReportedAt,
    [property: JsonPropertyName("reportedBy")] string ReportedBy,
    [property: JsonPropertyName("dueState")] string DueState)
{
    /// <summary>
    /// Deutscher Bezeichner der Vorgangsart für die UI-Anzeige.
    /// </summary>
    public string TypeLabel =>
        Type switch
        {
            "MAINTENANCE" => "Wartung",
            "REPAIR" => "Reparatur",
            "DAMAGE" => "Schaden",
            "INSPECTION" => "Prüfung",
            _ => "Sonstiges",
        };

    /// <summary>
    /// Deutscher Bezeichner des Lebenszyklus.
    /// </summary>
    public string StatusLabel =>
        Status switch
        {
            "REPORTED" => "Gemeldet",
            "PLANNED" => "Geplant",
            "IN_PROGRESS" => "In Werkstatt",
            "COMPLETED" => "Abgeschlossen",
            "CANCELLED" => "Storniert",
            _ => Status,
        };

    /// <summary>
    /// Deutscher Bezeichner der Priorität.
    /// </summary>
    public string PriorityLabel =>
        Priority switch
        {
            "LOW" => "Niedrig",
            "NORMAL" => "Normal",
            "HIGH" => "Hoch",
            "CRITICAL" => "Kritisch",
            _ => Priority,
        };

    /// <summary>
    /// Farbe des Lebenszyklus-Balkens.
    /// Abgeschlossen → Grün, in Werkstatt → Blau, Storniert → Grau,
    /// kritisch → kräftiges Rot, überfällig → Rot, alles andere Gelb.
    /// </summary>
    public string StatusColor =>
        Status switch
        {
            "COMPLETED" => "#42D77D", // Grün
            "IN_PROGRESS" => "#5FB8F5", // Blau
            "CANCELLED" => "#7D8590", // Grau
            _ when Priority == "CRITICAL" => "#EF3344", // kräftiges Rot
            _ when DueState == "OVERDUE" => "#EF6672", // Rot
            _ => "#F3B83F", // Gelb (offen)
        };

    /// <summary>
    /// Anzeigefertiger Kostentext: tatsächliche Kosten bevorzugt,
    /// Kostenvoranschlag als Fallback. Ein Gedankenstrich bei unbekannten Kosten.
    /// </summary>
    public string CostText =>
        ActualCost is { } actual ? $"{actual:N2}"
        : EstimatedCost is { } estimate ? $"ca. {estimate:N2}"
        : "–";

    /// <summary>
    /// Anzeigefertiger Fälligkeitstext; „Kein Fälligkeitsdatum“, falls kein
    /// Fälligkeitsdatum gesetzt ist.
    /// </summary>
    public string DueText =>
        DueAt is { } due ? $"Fällig {due.LocalDateTime:d}"
        : "Kein Fälligkeitsdatum";
}
