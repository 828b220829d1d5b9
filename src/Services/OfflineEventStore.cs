/*
 * Persists pending telemetry events in a SQLite table named outbox so they can be uploaded later.
 * Each public method opens its own connection through OpenAsync, which also creates the table, so
 * the methods can be called in any order on a fresh install. Callers enqueue events, read the
 * oldest batch, and delete the ids the server accepted.
 */
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Pelretia.Telemetry.Services;

/// <summary>
/// The local outbox of telemetry events waiting for upload: one SQLite table, so queued driving
/// data survives restarts and network outages until the server acknowledges it.
/// </summary>
public sealed class OfflineEventStore(string databasePath)
{
    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = new SqliteCommand("SELECT COUNT(*) FROM outbox", connection);
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken));
    }

    public async Task<OfflineQueueSummary> GetSummaryAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = new SqliteCommand("SELECT COUNT(*), MIN(created_at), MAX(created_at) FROM outbox", connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        await reader.ReadAsync(cancellationToken);
        // MIN and MAX are NULL on an empty table, so an empty queue reports no times.
        return new OfflineQueueSummary(reader.GetInt32(0), ReadTime(reader, 1), ReadTime(reader, 2));
    }

    /// <summary>
    /// The event id is the primary key, so enqueuing an id that is already queued fails with a
    /// SqliteException instead of adding a duplicate row.
    /// </summary>
    public async Task EnqueueAsync(PendingTelemetryEvent item, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = new SqliteCommand(
            "INSERT INTO outbox (id, sequence, payload, created_at) VALUES ($id, $sequence, $payload, $createdAt)", connection);
        command.Parameters.AddWithValue("$id", item.Id.ToString());
        command.Parameters.AddWithValue("$sequence", item.Sequence);
        command.Parameters.AddWithValue("$payload", item.Payload);
        command.Parameters.AddWithValue("$createdAt", FormatTime(item.CreatedAt));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// The oldest events first; within one moment the job's sequence decides.
    /// </summary>
    public async Task<IReadOnlyList<PendingTelemetryEvent>> ReadBatchAsync(int limit, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // Ties on created_at fall back to the sequence column, so events stamped at the same
        // instant keep their per-job order; limit caps the rows returned.
        await using var command = new SqliteCommand(
            "SELECT id, sequence, payload, created_at FROM outbox ORDER BY created_at, sequence LIMIT $limit", connection);
        command.Parameters.AddWithValue("$limit", limit);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var items = new List<PendingTelemetryEvent>();
        // The ! on the time is backed by the NOT NULL created_at column.
        while (await reader.ReadAsync(cancellationToken))
            items.Add(new PendingTelemetryEvent(Guid.Parse(reader.GetString(0)), reader.GetInt64(1), reader.GetString(2), ReadTime(reader, 3)!.Value));
        return items;
    }

    /// <summary>
    /// All deletes share one transaction, so either every listed row is removed or, if a delete
    /// fails before the commit, disposing the uncommitted transaction rolls them all back. An id
    /// not in the table deletes nothing without an error, and an empty list commits an empty
    /// transaction.
    /// </summary>
    public async Task DeleteAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using var command = new SqliteCommand("DELETE FROM outbox WHERE id = $id", connection, transaction);
        // The parameter is created once and only its value changes per id, so the same command
        // serves every row.
        var idParameter = command.Parameters.Add("$id", SqliteType.Text);
        foreach (var id in ids)
        {
            idParameter.Value = id.ToString();
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose; each caller does so with
    /// await using.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // GetFullPath comes first because GetDirectoryName of a bare file name such as outbox.db
        // returns an empty string, which CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString());
        await connection.OpenAsync(cancellationToken);
        await using var command = new SqliteCommand(
            "CREATE TABLE IF NOT EXISTS outbox (id TEXT PRIMARY KEY, sequence INTEGER NOT NULL, payload TEXT NOT NULL, created_at TEXT NOT NULL)", connection);
        await command.ExecuteNonQueryAsync(cancellationToken);
        return connection;
    }

    // Round-trip UTC text sorts in time order, so ORDER BY and MIN/MAX work on the column as is.
    private static string FormatTime(DateTimeOffset value) => value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the trailing Z written by FormatTime, so the value comes back as UTC; a
    /// NULL from MIN or MAX gives null.
    /// </summary>
    private static DateTimeOffset? ReadTime(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : DateTimeOffset.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
