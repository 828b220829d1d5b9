/*
 * Declares the data shapes for syncing a game profile's garage vehicles and the server's reply
 * counts. Vehicle and response records pin their JSON names with attributes, while the profile
 * record carries no such attributes.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Services;

public sealed record ScsGarageProfile(
    string Game,
    string ProfileId,
    string SavePath,
    DateTimeOffset SavedAt,
    IReadOnlyList<ScsGarageVehicle> Vehicles);

/// <summary>
/// JsonPropertyName sets these camelCase names regardless of the serializer's naming policy.
/// </summary>
public sealed record ScsGarageVehicle(
    [property: JsonPropertyName("gameVehicleId")] string GameVehicleId,
    [property: JsonPropertyName("gameModelId")] string GameModelId,
    [property: JsonPropertyName("manufacturer")] string Manufacturer,
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("licensePlate")] string LicensePlate,
    [property: JsonPropertyName("odometerKm")] double OdometerKm,
    [property: JsonPropertyName("garageLocation")] string GarageLocation,
    [property: JsonPropertyName("isCurrent")] bool IsCurrent);

/// <summary>
/// Reports counts of created, updated and missing entries.
/// </summary>
public sealed record ScsGarageSyncResponse(
    [property: JsonPropertyName("created")] int Created,
    [property: JsonPropertyName("updated")] int Updated,
    [property: JsonPropertyName("missing")] int Missing);
