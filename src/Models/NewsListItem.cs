/*
 * One news post as the API's JSON sends it; Author may be null, and Important is a flag taken as
 * sent.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record NewsListItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("author")] string? Author,
    [property: JsonPropertyName("publishedAt")] DateTimeOffset PublishedAt,
    [property: JsonPropertyName("important")] bool Important);
