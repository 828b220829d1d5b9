using System;

namespace Pelretia.Telemetry.ViewModels;

/// <summary>
/// One live-drive event as shown in a dispatch tile's scrolling event feed — a glyph, a
/// title, and an optional detail line (timestamp, receipt / file hash, or a nominal
/// confirmation).
/// </summary>
public sealed record LiveDriveEvent(string Glyph, string Title, string Detail, DateTimeOffset OccurredAt)
{
    /// <summary>Local-clock time, for the feed's leading timestamp column.</summary>
    public string TimeLabel => OccurredAt.ToLocalTime().ToString("HH:mm:ss");
}
