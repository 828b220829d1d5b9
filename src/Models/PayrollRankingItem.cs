using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// Eintrag im Monats-Fahrer-Ranking: Rang, Auftraege, Kilometer sowie Sicherheits-,
/// Kostenkontroll- und Leistungswert.
/// </summary>
public sealed record PayrollRankingItem(
    [property: JsonPropertyName("rank")] int Rank,
    [property: JsonPropertyName("memberId")] string MemberId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("completedJobs")] int CompletedJobs,
    [property: JsonPropertyName("distanceKm")] decimal DistanceKm,
    [property: JsonPropertyName("safetyScore")] decimal SafetyScore,
    [property: JsonPropertyName("economyScore")] decimal EconomyScore,
    [property: JsonPropertyName("performanceScore")] decimal PerformanceScore);
