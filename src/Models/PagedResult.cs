/*
 * Carries one page of items and its paging numbers as an immutable record mapped to camelCase JSON
 * keys.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

/// <summary>
/// Nothing is computed or checked here: Total, Page and TotalPages are kept as passed, and
/// QueryMilliseconds is null when omitted.
/// </summary>
public sealed record PagedResult<T>(
    [property: JsonPropertyName("items")] IReadOnlyList<T> Items,
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("pageSize")] int PageSize,
    [property: JsonPropertyName("totalPages")] int TotalPages,
    [property: JsonPropertyName("queryMilliseconds")] int? QueryMilliseconds = null);
