namespace Pelretia.Telemetry.Services;

/// <summary>
/// The local outbox of telemetry events waiting for upload.
/// </summary>
public sealed class OfflineEventStore(string databasePath)
{
    public string DatabasePath { get; } = databasePath;

    public Task<int> CountAsync(CancellationToken cancellationToken = default) => Task.FromResult(0);

    public Task<OfflineQueueSummary> GetSummaryAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new OfflineQueueSummary(0, null, null));
}
