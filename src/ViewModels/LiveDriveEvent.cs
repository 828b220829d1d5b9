using System;

namespace Pelretia.Telemetry.ViewModels;

/// <summary>
/// One event in the Live page's feed of recent drive events: a glyph, a title and a detail line
/// (route, cost, or what the event counts toward).
/// </summary>
public sealed record LiveDriveEvent(string Glyph, string Title, string Detail, DateTimeOffset OccurredAt)
{
    /// <summary>Local-clock time, for the feed's leading timestamp column.</summary>
    public string TimeLabel => OccurredAt.ToLocalTime().ToString("HH:mm:ss");
}
