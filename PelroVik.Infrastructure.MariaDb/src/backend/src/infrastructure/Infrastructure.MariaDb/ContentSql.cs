/*
 * Runs parameterised MariaDB commands for the content repositories and turns certain server error
 * numbers into ContentException values. QueryAsync and ExecuteAsync each open their own connection
 * from the factory and close it before returning. TransactionAsync opens one connection and
 * transaction and hands both to a callback, which issues statements through CommandAsync and so
 * shares that transaction. Bind converts every parameter the same way, and Time reverses the UTC
 * conversion on reads, so values round-trip consistently.
 */
namespace PelroVik.Infrastructure.MariaDb;

using System.Data.Common;

using PelroVik.Application;
using PelroVik.Domain;

using MySqlConnector;

internal static class ContentSql
{
    /// <summary>
    /// All rows are read into a list before the reader and connection are disposed, so the caller
    /// never holds an open connection; map must copy what it needs from the current row, because
    /// the reader then advances. No rows give an empty list.
    /// </summary>
    public static async Task<IReadOnlyList<T>> QueryAsync<T>(
        MariaDbConnectionFactory factory, string sql, Func<MySqlDataReader, T> map,
        CancellationToken ct, params (string, object?)[] parameters)
    {
        await using var connection = await factory.OpenAsync(ct);
        await using var command = new MySqlCommand(sql, connection);
        Bind(command, parameters);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var result = new List<T>();
        while (await reader.ReadAsync(ct)) result.Add(map(reader));
        return result;
    }

    public static async Task ExecuteAsync(
        MariaDbConnectionFactory factory, string sql, CancellationToken ct,
        params (string, object?)[] parameters)
    {
        await using var connection = await factory.OpenAsync(ct);
        await using var command = new MySqlCommand(sql, connection);
        Bind(command, parameters);
        // Only the three listed error numbers are translated, to DuplicateSlug, Referenced and
        // Missing; any other MySqlException passes through unchanged.
        try { await command.ExecuteNonQueryAsync(ct); }
        catch (MySqlException exception) when (exception.Number == 1062) { throw ContentException.DuplicateSlug(); }
        catch (MySqlException exception) when (exception.Number == 1451) { throw ContentException.Referenced(); }
        catch (MySqlException exception) when (exception.Number == 1452) { throw ContentException.Missing(); }
    }

    private static void Bind(
        MySqlCommand command,
        IEnumerable<(string Name, object? Value)> parameters)
    {
        // Guids are sent as 36-character hyphenated text, and a DateTimeOffset is stored as its
        // UTC instant, so 12:00+02:00 is written as 10:00. A null becomes DBNull.Value so the
        // column receives SQL NULL.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value switch
        {
            Guid guid => guid.ToString("D"),
            DateTimeOffset time => time.UtcDateTime,
            null => DBNull.Value,
            _ => value
        });
    }

    /// <summary>
    /// Errors are not translated here; they reach the caller or the enclosing TransactionAsync,
    /// which maps them.
    /// </summary>
    internal static async Task CommandAsync(
        MySqlConnection connection, MySqlTransaction transaction, string sql, CancellationToken ct,
        params (string, object?)[] parameters)
    {
        await using var command = new MySqlCommand(sql, connection, transaction);
        Bind(command, parameters);
        await command.ExecuteNonQueryAsync(ct);
    }

    internal static async Task TransactionAsync(
        MariaDbConnectionFactory factory, Func<MySqlConnection, MySqlTransaction, Task> action, CancellationToken ct)
    {
        await using var connection = await factory.OpenAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);
        try
        {
            // If the action or the commit throws, the transaction is disposed uncommitted, so none
            // of the callback's statements are kept.
            await action(connection, transaction);
            await transaction.CommitAsync(ct);
        }
        catch (MySqlException exception) when (exception.Number == 1062)
        {
            // A duplicate inside a transaction gives a general 409 duplicate_resource error
            // instead of the slug-specific one that ExecuteAsync raises.
            throw new ContentException(409, "duplicate_resource", "This resource or sequence already exists.");
        }
        catch (MySqlException exception) when (exception.Number == 1451) { throw ContentException.Referenced(); }
        catch (MySqlException exception) when (exception.Number == 1452) { throw ContentException.Missing(); }
    }

    public static ContentMetadata Metadata(MySqlDataReader row) => new(
        row.GetString("name"), row.GetString("slug"), row.GetString("description"));

    /// <summary>
    /// Stored times carry no offset, so the value read back is marked UTC, giving offset zero and
    /// matching what Bind wrote.
    /// </summary>
    public static DateTimeOffset Time(MySqlDataReader row, string column) =>
        new(DateTime.SpecifyKind(row.GetDateTime(column), DateTimeKind.Utc));
}
