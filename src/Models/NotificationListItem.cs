/*
 * Maps one notification from JSON and derives display values: an unread flag with its label and
 * color, ids read from optional metadata, and a button label. JobId and CompanyId are null unless
 * metadata is a JSON object whose key holds a string. A jobId outranks ActionUrl for the label,
 * and unknown URLs fall back to "Öffnen".
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// Metadata stays a raw JsonElement, so its keys are read on demand by the properties below.
/// </summary>
public sealed record NotificationListItem(
    [property: JsonPropertyName("id")]        string         Id,
    [property: JsonPropertyName("type")]      string         Type,
    [property: JsonPropertyName("title")]     string         Title,
    [property: JsonPropertyName("body")]      string         Body,
    [property: JsonPropertyName("actionUrl")] string?        ActionUrl,
    [property: JsonPropertyName("metadata")]  JsonElement?   Metadata,
    [property: JsonPropertyName("readAt")]    DateTimeOffset? ReadAt,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt)
{
    /// <summary>
    /// A notification counts as unread when no readAt timestamp was sent.
    /// </summary>
    public bool IsUnread => ReadAt is null;

    public string ReadStatus => IsUnread ? "Neu" : "Gelesen";

    /// <summary>
    /// The first hex color is for unread and the second for read, matching ReadStatus.
    /// </summary>
    public string ReadStatusColor => IsUnread ? "#EF3344" : "#8D939C";

    /// <summary>Extrahiert jobId aus der metadata-JSON-Property, sofern vorhanden.</summary>
    public string? JobId =>
        Metadata is { ValueKind: JsonValueKind.Object } m &&
        m.TryGetProperty("jobId", out var jid) && jid.ValueKind == JsonValueKind.String
            ? jid.GetString()
            : null;

    /// <summary>Extrahiert companyId aus metadata.</summary>
    public string? CompanyId =>
        Metadata is { ValueKind: JsonValueKind.Object } m &&
        m.TryGetProperty("companyId", out var cid) && cid.ValueKind == JsonValueKind.String
            ? cid.GetString()
            : null;

    /// <summary>True wenn ein ActionUrl oder jobId vorhanden.</summary>
    public bool HasAction => !string.IsNullOrWhiteSpace(JobId) || !string.IsNullOrWhiteSpace(ActionUrl);

    /// <summary>Kurzbeschriftung des Weiterleitungs-Buttons.</summary>
    public string ActionLabel =>
        !string.IsNullOrWhiteSpace(JobId) ? "Fahrt öffnen"
        : ActionUrl == "/contracts"  ? "Aufträge öffnen"
        : ActionUrl == "/dispatch"   ? "Disposition öffnen"
        : ActionUrl == "/workshop"   ? "Werkstatt öffnen"
        : "Öffnen";
}
