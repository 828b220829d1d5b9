/*
 * Immutable record for one monthly payroll run as read from JSON, holding its totals, nullable
 * approval and posting timestamps, and its line items in Items. StatusLabel and StatusColor both
 * derive display values from the raw Status code without changing stored data.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// Monats-Abrechnungslauf mit Summen, Freigabe-/Buchungsangaben und den zugehoerigen Positionen.
/// </summary>
public sealed record PayrollRun(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("period")] string Period,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("totalGross")] decimal TotalGross,
    [property: JsonPropertyName("totalBonuses")] decimal TotalBonuses,
    [property: JsonPropertyName("totalDeductions")] decimal TotalDeductions,
    [property: JsonPropertyName("totalNet")] decimal TotalNet,
    [property: JsonPropertyName("approvedAt")] DateTimeOffset? ApprovedAt,
    [property: JsonPropertyName("postedAt")] DateTimeOffset? PostedAt,
    [property: JsonPropertyName("generatedBy")] string GeneratedBy,
    [property: JsonPropertyName("approvedBy")] string ApprovedBy,
    [property: JsonPropertyName("postedBy")] string PostedBy,
    [property: JsonPropertyName("items")] IReadOnlyList<PayrollItem> Items)
{
    /// <summary>
    /// The three known codes get German labels, and any other code is returned unchanged so that
    /// unknown states still show text.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "DRAFT" => "Entwurf",
        "APPROVED" => "Freigegeben",
        "POSTED" => "Gebucht",
        _ => Status
    };

    /// <summary>
    /// Returns a hex colour string. Only POSTED and APPROVED get their own values, while DRAFT,
    /// unknown codes and null all fall to the default arm.
    /// </summary>
    public string StatusColor => Status switch
    {
        "POSTED" => "#42D77D",
        "APPROVED" => "#5FB8F5",
        _ => "#F4A62A"
    };
}
