/*
 * Wraps a list of Guid values, serialized under the JSON key "acknowledged", in an immutable
 * record.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record TelemetryIngestResponse(
    [property: JsonPropertyName("acknowledged")] IReadOnlyList<Guid> Acknowledged);
