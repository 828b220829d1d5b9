/*
 * Immutable records that System.Text.Json fills from company JSON payloads, with each property
 * bound to its camelCase key through JsonPropertyName. CompanySummary nests CompanyCounts,
 * CompanyMemberUser nests a profile, and CompanyMemberRole wraps a CompanyRole. The nullable
 * properties let deserialization leave absent or null keys as null.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record RegisterResponse(
    [property: JsonPropertyName("message")] string Message);

public sealed record CompanyCounts(
    [property: JsonPropertyName("members")] int Members,
    [property: JsonPropertyName("jobs")] int Jobs);

/// <summary>
/// Count is read from the "_count" key, which carries the member and job totals as a nested object.
/// </summary>
public sealed record CompanySummary(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("tag")] string? Tag,
    [property: JsonPropertyName("slug")] string? Slug,
    [property: JsonPropertyName("logoUrl")] string? LogoUrl,
    [property: JsonPropertyName("accentColor")] string? AccentColor,
    [property: JsonPropertyName("truckersmpVtcId")] string? TruckersMpVtcId,
    [property: JsonPropertyName("_count")] CompanyCounts? Count);

public sealed record CompanyMemberProfile(
    [property: JsonPropertyName("displayName")] string? DisplayName,
    [property: JsonPropertyName("avatarUrl")] string? AvatarUrl);

public sealed record CompanyMemberUser(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("profile")] CompanyMemberProfile? Profile);

public sealed record CompanyRole(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("systemKey")] string? SystemKey,
    [property: JsonPropertyName("color")] string? Color,
    [property: JsonPropertyName("priority")] int Priority);

/// <summary>
/// Role is nullable, so a member-role entry can deserialize without any role attached.
/// </summary>
public sealed record CompanyMemberRole(
    [property: JsonPropertyName("role")] CompanyRole? Role);
