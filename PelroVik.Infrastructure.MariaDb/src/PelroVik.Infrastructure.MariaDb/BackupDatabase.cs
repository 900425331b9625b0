/*
 * Backs up and restores a MariaDB database table by table. SchemaAsync reads the base tables and
 * their non-generated columns from information_schema, orders the tables so that each one follows
 * the tables its foreign keys reference, and records the applied migrations. ExportTableAsync
 * streams one table's rows as string arrays through BackupJsonRows. RestoreAsync first requires
 * the current schema to match the backup's schema. It then works in one transaction: it empties
 * the tables child-first, inserts rows parent-first with remapped storage keys, and queues the old
 * media keys for deletion. Each public method opens its own connection from the factory.
 */
using System.Collections.Frozen;
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelroVik.Application;
using MySqlConnector;

namespace PelroVik.Infrastructure.MariaDb;

public sealed class MariaDbBackupDatabase(MariaDbConnectionFactory factory) : IBackupDatabase
{
    /// <summary>
    /// These tables are left out of schema discovery, so they are never exported or restored row by
    /// row; RestoreAsync clears two of them explicitly.
    /// </summary>
    private static readonly string[] Excluded = ["schema_migrations", "web_user_sessions", "media_deletions"];

    public async Task<IReadOnlyList<string>> MediaKeysAsync(CancellationToken ct)
    {
        await using var connection = await factory.OpenAsync(ct);
        // UNION drops duplicates, so a key stored in both tables is returned once.
        await using var command = new MySqlCommand("SELECT storage_key FROM locomotive_images UNION SELECT storage_key FROM custom_function_icons", connection);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var keys = new List<string>();
        while (await reader.ReadAsync(ct)) keys.Add(reader.GetString(0));
        return keys;
    }

    public async Task<BackupSchema> SchemaAsync(CancellationToken ct)
    {
        await using var connection = await factory.OpenAsync(ct);
        var columns = new Dictionary<string, List<BackupColumn>>(StringComparer.Ordinal);
        await using (var command = new MySqlCommand("""
            SELECT c.TABLE_NAME,c.COLUMN_NAME,c.COLUMN_TYPE FROM information_schema.COLUMNS c
            JOIN information_schema.TABLES t ON t.TABLE_SCHEMA=c.TABLE_SCHEMA AND t.TABLE_NAME=c.TABLE_NAME
            WHERE c.TABLE_SCHEMA=DATABASE() AND t.TABLE_TYPE='BASE TABLE' AND c.EXTRA NOT LIKE '%GENERATED%'
            ORDER BY c.TABLE_NAME,c.ORDINAL_POSITION
            """, connection))
        {
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var table = reader.GetString(0);
                if (Excluded.Contains(table)) continue;
                // The generic exporter deliberately rejects names that could need ambiguous quoting.
                Quote(table);
                Quote(reader.GetString(1));
                // Columns are kept in ordinal order per table because the query sorts by table
                // name, then by ordinal position.
                if (!columns.TryGetValue(table, out var list)) columns[table] = list = [];
                list.Add(new BackupColumn(reader.GetString(1), reader.GetString(2)));
            }
        }
        // Every kept table starts with an empty parent set. Foreign keys declared on excluded
        // tables are ignored by TryGetValue. Self-references are skipped so they cannot block the
        // ordering.
        var parents = columns.Keys.ToDictionary(name => name, _ => new HashSet<string>(StringComparer.Ordinal));
        await using (var command = new MySqlCommand("SELECT TABLE_NAME,REFERENCED_TABLE_NAME FROM information_schema.KEY_COLUMN_USAGE WHERE TABLE_SCHEMA=DATABASE() AND REFERENCED_TABLE_NAME IS NOT NULL ORDER BY TABLE_NAME,REFERENCED_TABLE_NAME", connection))
        {
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                if (parents.TryGetValue(reader.GetString(0), out var dependencies) && reader.GetString(0) != reader.GetString(1)) dependencies.Add(reader.GetString(1));
        }
        var ordered = new List<BackupTable>();
        // Each pass picks the first unplaced table whose parents are all placed. For example, if
        // orders references users, users is placed first. A cycle such as a→b→a, or a parent that
        // is not a kept table, leaves no candidate and raises the 409.
        while (ordered.Count < columns.Count)
        {
            var next = columns.Keys.FirstOrDefault(name => ordered.All(table => table.Name != name) && parents[name].All(parent => ordered.Any(table => table.Name == parent)))
                ?? throw new ContentException(409, "backup_schema", "The database has unsupported table dependencies.");
            // Parents are sorted ordinally so the serialized schema is stable for the comparison
            // in RestoreAsync.
            ordered.Add(new BackupTable(next, columns[next], parents[next].Order(StringComparer.Ordinal).ToArray()));
        }
        var migrations = new List<BackupMigration>();
        await using (var command = new MySqlCommand("SELECT filename,checksum,status FROM schema_migrations ORDER BY filename", connection))
        {
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Any migration whose status is not 'applied' aborts schema discovery.
                if (reader.GetString(2) != "applied") throw new ContentException(409, "backup_schema", "Finish database migrations before making a backup.");
                migrations.Add(new BackupMigration(reader.GetString(0), reader.GetString(1)));
            }
        }
        return new BackupSchema(ordered, migrations);
    }

    public async Task<long> ExportTableAsync(BackupTable table, Stream destination, CancellationToken ct)
    {
        await using var connection = await factory.OpenAsync(ct);
        // The SELECT lists the columns in table.Columns order, so restore can map each value back
        // to its column by index.
        await using var command = new MySqlCommand("SELECT " + string.Join(',', table.Columns.Select(c => Quote(c.Name))) + " FROM " + Quote(table.Name), connection);
        command.CommandTimeout = 600;
        // SequentialAccess streams large values; the loop below reads the fields in increasing
        // index order, as that mode needs.
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct);
        long count = 0;
        while (await reader.ReadAsync(ct))
        {
            var values = new string?[reader.FieldCount];
            for (var i = 0; i < values.Length; i++)
                values[i] = reader.GetValue(i) switch
                {
                    DBNull => null,
                    DateTime value => value.ToString("O", CultureInfo.InvariantCulture),
                    bool value => value ? "1" : "0",
                    byte[] value => Convert.ToBase64String(value),
                    var value => Convert.ToString(value, CultureInfo.InvariantCulture)
                };
            await BackupJsonRows.WriteAsync(destination, values, ct);
            count++;
        }
        return count;
    }

    public async Task RestoreAsync(BackupSchema schema, Func<string, Stream> openTable, IReadOnlyDictionary<string, string> mediaKeys, IReadOnlyList<string> oldMediaKeys, CancellationToken ct)
    {
        // Comparing JSON serializations means table order, column names and types, parent lists
        // and the migration list must all match exactly.
        var current = await SchemaAsync(ct);
        if (System.Text.Json.JsonSerializer.Serialize(current) != System.Text.Json.JsonSerializer.Serialize(schema))
            throw new ContentException(409, "backup_schema", "Restore requires the same database schema.");
        await using var connection = await factory.OpenAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);
        try
        {
            // The sessions and deletion-queue tables are excluded from the schema, so they are
            // emptied here instead.
            await Execute("DELETE FROM web_user_sessions; DELETE FROM media_deletions", connection, transaction, ct);
            // Deleting in reverse of the parent-first order empties child rows before the rows
            // they reference.
            foreach (var table in schema.Tables.Reverse()) await Execute("DELETE FROM " + Quote(table.Name), connection, transaction, ct);
            foreach (var table in schema.Tables)
            {
                await using var input = openTable(table.Name);
                // One command per table is reused for every row, with parameters @p0…@pN matching
                // the column positions.
                await using var insert = new MySqlCommand($"INSERT INTO {Quote(table.Name)} ({string.Join(',', table.Columns.Select(c => Quote(c.Name)))}) VALUES ({string.Join(',', table.Columns.Select((_, i) => "@p" + i))})", connection, transaction);
                for (var i = 0; i < table.Columns.Count; i++) insert.Parameters.Add(new MySqlParameter("p" + i, DBNull.Value));
                await foreach (var row in BackupJsonRows.ReadAsync(input, ct))
                {
                    if (row.Length != table.Columns.Count) throw BackupJsonRows.Invalid();
                    for (var i = 0; i < row.Length; i++)
                    {
                        var value = row[i];
                        var column = table.Columns[i];
                        // Any column named storage_key is rewritten through mediaKeys; a key
                        // missing from the map rejects the backup.
                        if (column.Name == "storage_key" && value is not null)
                        {
                            if (!mediaKeys.TryGetValue(value, out var replacement)) throw BackupJsonRows.Invalid();
                            value = replacement;
                        }
                        insert.Parameters[i].Value = ConvertValue(value, column.Type);
                    }
                    await insert.ExecuteNonQueryAsync(ct);
                }
            }
            // The restored active_setup_id setting is dropped.
            await Execute("DELETE FROM system_settings WHERE setting_key='active_setup_id'", connection, transaction, ct);
            // At least one user must be able to edit system settings after the restore; otherwise
            // the transaction is never committed.
            await using (var check = new MySqlCommand("SELECT COUNT(*) FROM web_users WHERE edit_system_settings=1", connection, transaction))
                if (Convert.ToInt64(await check.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) == 0) throw BackupJsonRows.Invalid();
            // INSERT IGNORE makes repeated keys, or keys already queued, harmless.
            foreach (var key in oldMediaKeys)
            {
                await using var mark = new MySqlCommand("INSERT IGNORE INTO media_deletions (storage_key) VALUES (@key)", connection, transaction);
                mark.Parameters.AddWithValue("key", key);
                await mark.ExecuteNonQueryAsync(ct);
            }
            await transaction.CommitAsync(ct);
        }
        catch (Exception exception) when (exception is MySqlException or FormatException or OverflowException)
        {
            // Database, parse and overflow errors become a 400, and the transaction is disposed
            // without a commit. Other exception types propagate unchanged.
            throw new ContentException(400, "backup_invalid", "The backup data does not satisfy the current database constraints.");
        }
    }

    private static object ConvertValue(string? value, string type)
    {
        // Types are matched on the COLUMN_TYPE text. For example, "datetime(6)" starts with
        // datetime and "mediumblob" contains blob. Any other type is passed as a string for the
        // server to convert.
        if (value is null) return DBNull.Value;
        if (type.StartsWith("datetime", StringComparison.Ordinal) || type.StartsWith("timestamp", StringComparison.Ordinal) || type == "date")
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        if (type.Contains("blob", StringComparison.Ordinal) || type.StartsWith("binary", StringComparison.Ordinal) || type.StartsWith("varbinary", StringComparison.Ordinal))
            return Convert.FromBase64String(value);
        return value;
    }

    /// <summary>
    /// Only 1–64 characters of lowercase ASCII letters, digits and underscore are accepted, so a
    /// backtick can never need escaping. For example, "locomotive_images" passes, while "Order" or
    /// "a-b" throws.
    /// </summary>
    private static string Quote(string identifier)
    {
        if (identifier.Length is < 1 or > 64 || identifier.Any(c => c is not (>= 'a' and <= 'z' or >= '0' and <= '9' or '_'))) throw BackupJsonRows.Invalid();
        return '`' + identifier + '`';
    }

    /// <summary>
    /// Bulk deletes get a 600-second timeout instead of the factory default of 30.
    /// </summary>
    private static async Task Execute(string sql, MySqlConnection connection, MySqlTransaction transaction, CancellationToken ct)
    {
        await using var command = new MySqlCommand(sql, connection, transaction);
        command.CommandTimeout = 600;
        await command.ExecuteNonQueryAsync(ct);
    }
}
