/*
 * Stores log batches in SQLite. Each WriteAsync call opens a new connection from the configured
 * connection string and creates the LogRecords table if it is missing. It then inserts one row per
 * record inside a single transaction and commits at the end. Nothing is kept between calls, so
 * Flush and DisposeAsync have no work to do.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace Lorsalin.Diagnostics.LogHandler.Sinks;

/// <summary>
/// Sink a database: scrive ogni record come una riga di una tabella SQLite.
/// </summary>
public sealed class DbSink : ILogSink
{
    private readonly DbSinkOptions _options;

    public DbSink(IOptions<LogHandlerOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // If the options value or its Sinks section is null, default DbSinkOptions are used.
        _options = options.Value?.Sinks?.Db ?? new DbSinkOptions();
    }

    public string Name => "Db";
    public bool IsEnabled => _options.Enabled;

    /// <summary>
    /// Writes one row per record, the whole batch in one transaction; the table is created when
    /// missing.
    /// </summary>
    public async Task WriteAsync(IReadOnlyList<LogRecord> batch, CancellationToken cancellationToken = default)
    {
        // The connection exists only for this batch and is disposed when the method returns or
        // throws.
        await using var connection = new SqliteConnection(_options.ConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using (var create = connection.CreateCommand())
        {
            // Because of IF NOT EXISTS, running this on every batch creates the table only on the
            // first call.
            create.CommandText = "CREATE TABLE IF NOT EXISTS LogRecords (Id INTEGER PRIMARY KEY AUTOINCREMENT, "
                                 + "TimestampUtc TEXT NOT NULL, Category TEXT NOT NULL, Level TEXT NOT NULL, "
                                 + "Message TEXT, Exception TEXT, Context TEXT)";
            await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // If an insert or a cancellation throws before CommitAsync, the transaction is disposed
        // without a commit, so no rows from the batch are kept.
        await using var transaction = connection.BeginTransaction();
        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO LogRecords (TimestampUtc, Category, Level, Message, Exception, Context) "
                             + "VALUES ($timestamp, $category, $level, $message, $exception, $context)";
        // The parameters are created once, and their values are reassigned for each record, so one
        // command serves the whole batch.
        var timestamp = insert.Parameters.Add("$timestamp", SqliteType.Text);
        var category = insert.Parameters.Add("$category", SqliteType.Text);
        var level = insert.Parameters.Add("$level", SqliteType.Text);
        var message = insert.Parameters.Add("$message", SqliteType.Text);
        var exception = insert.Parameters.Add("$exception", SqliteType.Text);
        var context = insert.Parameters.Add("$context", SqliteType.Text);

        foreach (var record in batch)
        {
            timestamp.Value = record.TimestampUtc.UtcDateTime.ToString("O");
            category.Value = record.Category;
            level.Value = record.Level.ToString();
            // A null message, exception or context is stored as SQL NULL. The exception is stored
            // as its full ToString text, and the context is stored as JSON.
            message.Value = (object?)record.Message ?? DBNull.Value;
            exception.Value = (object?)record.Exception?.ToString() ?? DBNull.Value;
            context.Value = record.Context is null ? DBNull.Value : JsonSerializer.Serialize(record.Context);
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Flush() { /* no-op */ }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
