/*
 * Immutable records map a career-profile JSON payload, using explicit camelCase property names,
 * into level, XP and rank data plus an optional nested block of job statistics, and expose display
 * strings derived from those values.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record CareerMetrics(
    [property: JsonPropertyName("jobs")] int Jobs,
    [property: JsonPropertyName("kilometers")] decimal Kilometers,
    [property: JsonPropertyName("cargoWeightKg")] decimal CargoWeightKg,
    [property: JsonPropertyName("damageFreeJobs")] int DamageFreeJobs,
    [property: JsonPropertyName("fineFreeJobs")] int FineFreeJobs,
    [property: JsonPropertyName("maxDistanceKm")] decimal MaxDistanceKm,
    [property: JsonPropertyName("maxCargoWeightKg")] decimal MaxCargoWeightKg,
    [property: JsonPropertyName("contractDeliveries")] int ContractDeliveries);

/// <summary>
/// Metrics stays null when the payload omits the nested object, so callers must check it before
/// reading statistics.
/// </summary>
public sealed record CareerProfile(
    [property: JsonPropertyName("memberId")] string? MemberId,
    [property: JsonPropertyName("displayName")] string? DisplayName,
    [property: JsonPropertyName("level")] int Level,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("currentXp")] int CurrentXp,
    [property: JsonPropertyName("currentLevelXp")] int CurrentLevelXp,
    [property: JsonPropertyName("nextLevelXp")] int NextLevelXp,
    [property: JsonPropertyName("xpIntoLevel")] int XpIntoLevel,
    [property: JsonPropertyName("xpForNextLevel")] int XpForNextLevel,
    [property: JsonPropertyName("percent")] decimal Percent,
    [property: JsonPropertyName("operationalXp")] int OperationalXp,
    [property: JsonPropertyName("achievementXp")] int AchievementXp,
    [property: JsonPropertyName("rank")] int? Rank,
    [property: JsonPropertyName("metrics")] CareerMetrics? Metrics)
{
    /// <summary>
    /// A null rank shows an en dash placeholder, and rank 5 shows "#5".
    /// </summary>
    public string RankText => Rank.HasValue ? $"#{Rank}" : "–";

    /// <summary>
    /// N0 adds group separators with no decimals in the current culture, so 12345 becomes "12,345
    /// XP" under en-US.
    /// </summary>
    public string XpText => $"{CurrentXp:N0} XP";

    /// <summary>
    /// Level 4 with 150 of 400 XP gives "150 / 400 XP bis Level 5".
    /// </summary>
    public string NextLevelText => $"{XpIntoLevel:N0} / {XpForNextLevel:N0} XP bis Level {Level + 1}";
}
