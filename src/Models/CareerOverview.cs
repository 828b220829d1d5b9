/*
 * Records for a career summary read from JSON by System.Text.Json, with each property bound to a
 * camelCase key through JsonPropertyName. The summary joins a profile, achievement progress,
 * unlock counts and a ranked leaderboard. ProgressText is the only computed member; all other
 * values are kept as received.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// Current, Target and Percent arrive from JSON; nothing here derives Percent from the other two.
/// </summary>
public sealed record CareerAchievement(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("icon")] string Icon,
    [property: JsonPropertyName("rewardXp")] int RewardXp,
    [property: JsonPropertyName("earned")] bool Earned,
    [property: JsonPropertyName("awardedAt")] DateTimeOffset? AwardedAt,
    [property: JsonPropertyName("current")] decimal Current,
    [property: JsonPropertyName("target")] decimal Target,
    [property: JsonPropertyName("percent")] decimal Percent,
    [property: JsonPropertyName("unit")] string Unit)
{
    /// <summary>
    /// With Current 1234.4, Target 5000 and Unit "km", this gives "1,234 / 5,000 km" in en-US,
    /// because N0 rounds to whole numbers and uses the current culture's separator.
    /// </summary>
    public string ProgressText => Earned
        ? $"Freigeschaltet · +{RewardXp:N0} XP"
        : $"{Current:N0} / {Target:N0} {Unit}";
}

/// <summary>
/// Rank is read from JSON rather than taken from list position.
/// </summary>
public sealed record CareerLeaderboardItem(
    [property: JsonPropertyName("rank")] int Rank,
    [property: JsonPropertyName("memberId")] string MemberId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("xp")] int Xp,
    [property: JsonPropertyName("level")] int Level,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("jobs")] int Jobs,
    [property: JsonPropertyName("kilometers")] decimal Kilometers);

/// <summary>
/// UnlockedAchievements and TotalAchievements are read as sent rather than counted from
/// Achievements.
/// </summary>
public sealed record CareerOverview(
    [property: JsonPropertyName("profile")] CareerProfile Profile,
    [property: JsonPropertyName("achievements")] IReadOnlyList<CareerAchievement> Achievements,
    [property: JsonPropertyName("unlockedAchievements")] int UnlockedAchievements,
    [property: JsonPropertyName("totalAchievements")] int TotalAchievements,
    [property: JsonPropertyName("leaderboardEnabled")] bool LeaderboardEnabled,
    [property: JsonPropertyName("leaderboard")] IReadOnlyList<CareerLeaderboardItem> Leaderboard,
    [property: JsonPropertyName("generatedAt")] DateTimeOffset GeneratedAt);
