using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// The signed-in user as the auth endpoints return it.
/// </summary>
public sealed record ApiUser(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("displayName")] string? DisplayName);

/// <summary>
/// One membership of a company; Roles is always an array, possibly empty.
/// </summary>
public sealed record CompanyMember(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("joinedAt")] DateTimeOffset? JoinedAt,
    [property: JsonPropertyName("user")] CompanyMemberUser User,
    [property: JsonPropertyName("roles")] IReadOnlyList<CompanyMemberRole> Roles)
{
    // Unknown status codes are shown as they are.
    public string StatusLabel => Status switch
    {
        "ACTIVE" => "Aktiv",
        "PROBATION" => "Probezeit",
        "SUSPENDED" => "Gesperrt",
        _ => Status
    };

    public string RolesText => string.Join(", ", Roles.Select(role => role.Role?.Name).OfType<string>());
}
