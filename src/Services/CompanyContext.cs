using Pelretia.Telemetry.Models;

namespace Pelretia.Telemetry.Services;

/// <summary>
/// The company chosen in the shell; every company page reads it when it loads.
/// </summary>
public sealed class CompanyContext
{
    public CompanySummary? Selected { get; set; }
}
