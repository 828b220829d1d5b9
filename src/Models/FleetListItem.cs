/*
 * Describes one fleet asset (truck or trailer) as a record whose constructor parameters map to
 * camelCase JSON fields through System.Text.Json attributes, with optional fields defaulting to
 * null, false or "MANUAL". Read-only computed properties turn the raw code strings, flags and
 * numbers into German display text and a status color. None of them store state, so each one
 * re-evaluates from the record's current values.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record FleetListItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("assetType")] string AssetType,
    [property: JsonPropertyName("internalNumber")] string InternalNumber,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("licensePlate")] string LicensePlate,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("odometerKm")] decimal OdometerKm,
    [property: JsonPropertyName("manufacturer")] string? Manufacturer = null,
    [property: JsonPropertyName("model")] string? Model = null,
    [property: JsonPropertyName("cabin")] string? Cabin = null,
    [property: JsonPropertyName("engine")] string? Engine = null,
    [property: JsonPropertyName("transmission")] string? Transmission = null,
    [property: JsonPropertyName("configuration")] string? Configuration = null,
    [property: JsonPropertyName("axles")] int? Axles = null,
    [property: JsonPropertyName("color")] string? Color = null,
    [property: JsonPropertyName("purchasePrice")] decimal? PurchasePrice = null,
    [property: JsonPropertyName("residualValue")] decimal? ResidualValue = null,
    [property: JsonPropertyName("nextServiceAtKm")] decimal? NextServiceAtKm = null,
    [property: JsonPropertyName("assignedMemberId")] string? AssignedMemberId = null,
    [property: JsonPropertyName("assignedDriver")] string? AssignedDriver = null,
    [property: JsonPropertyName("notes")] string? Notes = null,
    [property: JsonPropertyName("serviceDue")] bool ServiceDue = false,
    [property: JsonPropertyName("source")] string Source = "MANUAL",
    [property: JsonPropertyName("game")] string? Game = null,
    [property: JsonPropertyName("gameProfileId")] string? GameProfileId = null,
    [property: JsonPropertyName("gameVehicleId")] string? GameVehicleId = null,
    [property: JsonPropertyName("gameModelId")] string? GameModelId = null,
    [property: JsonPropertyName("syncOwnerMemberId")] string? SyncOwnerMemberId = null,
    [property: JsonPropertyName("syncOwner")] string? SyncOwner = null,
    [property: JsonPropertyName("garageLocation")] string? GarageLocation = null,
    [property: JsonPropertyName("lastSyncedAt")] DateTimeOffset? LastSyncedAt = null,
    [property: JsonPropertyName("syncMissingAt")] DateTimeOffset? SyncMissingAt = null,
    [property: JsonPropertyName("isLive")] bool IsLive = false,
    [property: JsonPropertyName("liveDriverMemberId")] string? LiveDriverMemberId = null,
    [property: JsonPropertyName("liveDriver")] string? LiveDriver = null,
    [property: JsonPropertyName("liveJobId")] string? LiveJobId = null,
    [property: JsonPropertyName("liveSince")] DateTimeOffset? LiveSince = null,
    [property: JsonPropertyName("liveLastSeenAt")] DateTimeOffset? LiveLastSeenAt = null)
{
    // Any AssetType other than exactly "TRUCK", including "TRAILER", an unknown code or null, gets
    // the trailer label.
    public string AssetTypeLabel => AssetType == "TRUCK" ? "LKW" : "AUFLIEGER";

    // Unknown status codes are shown unchanged, so a code such as "SOLD" displays as "SOLD".
    public string StatusLabel => Status switch
    {
        "AVAILABLE" => "Verfügbar",
        "ASSIGNED" => "Zugewiesen",
        "IN_USE" => "Im Einsatz",
        "MAINTENANCE" => "Wartung",
        "DAMAGED" => "Beschädigt",
        "RETIRED" => "Ausgemustert",
        _ => Status
    };

    // MAINTENANCE and DAMAGED share one color, and any unlisted status falls through to the last
    // color.
    public string StatusColor => Status switch
    {
        "AVAILABLE" => "#42D77D",
        "ASSIGNED" => "#5FB8F5",
        "IN_USE" => "#F3B83F",
        "MAINTENANCE" or "DAMAGED" => "#EF3344",
        _ => "#8D939C"
    };

    // Live state takes precedence over the fixed assignment. With IsLive true and LiveDriver null,
    // the text is "Fahrer fährt gerade" even when AssignedDriver is set.
    public string AssignmentText => IsLive
        ? $"{LiveDriver ?? "Fahrer"} fährt gerade"
        : AssignedDriver ?? "Nicht fest zugewiesen";

    // Only the exact code "GAME_SYNC" counts as synced, and a missing Game name falls back to
    // "SCS".
    public string SourceText => Source == "GAME_SYNC"
        ? $"{Game ?? "SCS"} · Spielgarage"
        : "Manuell";

    // A known GarageLocation always wins. Without one, synced assets say the garage is unknown and
    // manual ones show a dash.
    public string GarageText => GarageLocation ?? (Source == "GAME_SYNC" ? "Garage unbekannt" : "—");

    // Priority is live first, then a set SyncMissingAt, then the plain status label.
    public string LiveText => IsLive ? "JETZT AKTIV" : SyncMissingAt.HasValue ? "Nicht mehr im Spielstand" : StatusLabel;

    // Trailers rely only on ServiceDue. Other assets need NextServiceAtKm: 150000 with ServiceDue
    // false gives "Nächste Wartung bei 150,000 km" under an English culture. If ServiceDue is true
    // but there is no target, the text is still "Kein Wartungsintervall".
    public string ServiceText => AssetType == "TRAILER"
        ? ServiceDue ? "Wartung erforderlich" : "Kein Wartungshinweis"
        : NextServiceAtKm is decimal next
            ? ServiceDue
                ? $"Wartung fällig · Ziel {next:N0} km"
                : $"Nächste Wartung bei {next:N0} km"
            : "Kein Wartungsintervall";

    // Residual value is preferred over purchase price. Both use N2 formatting with the current
    // culture's separators.
    public string ValueText => ResidualValue is decimal value
        ? $"{value:N2} € Restwert"
        : PurchasePrice is decimal price
            ? $"{price:N2} € Kaufpreis"
            : "Kein Wert hinterlegt";
}
