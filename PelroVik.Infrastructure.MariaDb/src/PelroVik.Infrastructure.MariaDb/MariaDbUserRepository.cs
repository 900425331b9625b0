/*
 * Stores web users and their login sessions in MariaDB through the shared ContentSql helpers and
 * MySqlConnector commands. Reads run without a transaction. Saving a user, deleting one and
 * creating a session each take the same single-row lock first, so these writes run one at a time
 * and the administrator count they check cannot change under them. Users carry a version number: a
 * save must quote the current version, and a session is issued only against the version the caller
 * read. The rule that some user keeps edit_system_settings is checked before any save that clears
 * that flag and before every delete.
 */
using System.Data;
using PelroVik.Application;
using PelroVik.Domain;
using MySqlConnector;

namespace PelroVik.Infrastructure.MariaDb;

public sealed class MariaDbUserRepository(MariaDbConnectionFactory factory) : IUserRepository
{
    /// <summary>
    /// Maps one row to WebUser by column name; a NULL password_hash becomes null, and the other
    /// columns are read as non-null values.
    /// </summary>
    private static WebUser Read(MySqlDataReader row) => new(row.GetGuid("id"), row.GetString("name"), row.IsDBNull(row.GetOrdinal("password_hash")) ? null : row.GetString("password_hash"), row.GetBoolean("edit_rolling_stock"), row.GetBoolean("edit_track_plans"), row.GetBoolean("edit_system_settings"), row.GetBoolean("edit_setups"), row.GetBoolean("activate_setups"), row.GetInt64("version"));
    /// <summary>
    /// Sorting by id after name keeps the order stable when two users share a name.
    /// </summary>
    public Task<IReadOnlyList<WebUser>> ListAsync(CancellationToken ct) => ContentSql.QueryAsync(factory, "SELECT * FROM web_users ORDER BY name, id", Read, ct);
    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public async Task<WebUser?> GetAsync(Guid id, CancellationToken ct) => (await ContentSql.QueryAsync(factory, "SELECT * FROM web_users WHERE id=@id", Read, ct, ("id", id))).SingleOrDefault();

    /// <summary>
    /// Holds the row with id 1 of web_user_mutation_lock until the transaction ends, so concurrent
    /// callers block here and user and session writes are serialized. It must run inside the
    /// transaction that performs the write.
    /// </summary>
    private static async Task LockAsync(MySqlConnection connection, MySqlTransaction transaction, CancellationToken ct)
    {
        await using var command = new MySqlCommand("SELECT id FROM web_user_mutation_lock WHERE id=1 FOR UPDATE", connection, transaction);
        await command.ExecuteScalarAsync(ct);
    }

    /// <summary>
    /// Throws a 409 "last_administrator" error when no user other than id has edit_system_settings,
    /// whatever id itself holds. On create of a non-administrator it therefore also fails when no
    /// administrator exists yet.
    /// </summary>
    private static async Task ProtectLastAdmin(MySqlConnection connection, MySqlTransaction transaction, Guid id, CancellationToken ct)
    {
        // Count the remaining administrators inside the same transaction that will update or delete this row.
        await using var command = new MySqlCommand("SELECT COUNT(*) FROM web_users WHERE edit_system_settings=TRUE AND id<>@id", connection, transaction);
        command.Parameters.AddWithValue("id", id.ToString("D"));
        if (Convert.ToInt32(await command.ExecuteScalarAsync(ct)) == 0) throw new ContentException(409, "last_administrator", "At least one user must be allowed to edit system settings.");
    }

    /// <summary>
    /// Inserts with version 1 when create is true, otherwise updates only the row whose stored
    /// version equals user.Version and bumps it. Returns a copy with the new version, e.g. saving
    /// version 4 returns 5, which the caller needs for its next save.
    /// </summary>
    public async Task<WebUser> SaveAsync(WebUser user, bool create, bool revokeSessions, CancellationToken ct)
    {
        await ContentSql.TransactionAsync(factory, async (connection, transaction) =>
        {
            // Locking before the administrator count keeps two concurrent downgrades from each
            // counting the other as the remaining administrator.
            await LockAsync(connection, transaction, ct);
            // A role downgrade must never leave the system without an editor.
            if (!user.EditSystemSettings) await ProtectLastAdmin(connection, transaction, user.Id, ct);
            // Only the UPDATE uses this filter; the INSERT ignores the version parameter and
            // always writes 1.
            const string where = "WHERE id=@id AND version=@version";
            var sql = create
                ? "INSERT INTO web_users (id,name,password_hash,edit_rolling_stock,edit_track_plans,edit_system_settings,edit_setups,activate_setups,version)\nVALUES (@id,@name,@password,@stock,@plans,@settings,@setups,@activation,1)"
                : $"UPDATE web_users SET name=@name,password_hash=@password,edit_rolling_stock=@stock,\n    edit_track_plans=@plans,edit_system_settings=@settings,edit_setups=@setups,activate_setups=@activation,\n    version=version+1 {where}";
            await using var command = new MySqlCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("id", user.Id.ToString("D"));
            command.Parameters.AddWithValue("name", user.Name);
            command.Parameters.AddWithValue("password", (object?)user.PasswordHash ?? DBNull.Value);
            command.Parameters.AddWithValue("stock", user.EditRollingStock);
            command.Parameters.AddWithValue("plans", user.EditTrackPlans);
            command.Parameters.AddWithValue("settings", user.EditSystemSettings);
            command.Parameters.AddWithValue("version", user.Version);
            command.Parameters.AddWithValue("setups", user.EditSetups);
            command.Parameters.AddWithValue("activation", user.ActivateSetups);
            // A stale version becomes a conflict instead of overwriting another administrator's change.
            if (await command.ExecuteNonQueryAsync(ct) != 1) throw new ContentException(409, "conflict", "The user changed. Reload before saving.");
            // Runs in the same transaction, so sessions are removed only if the user change
            // commits.
            if (revokeSessions) await ContentSql.CommandAsync(connection, transaction, "DELETE FROM web_user_sessions WHERE user_id=@id", ct, ("id", user.Id));
        }, ct);
        return user with { Version = create ? 1 : user.Version + 1 };
    }

    /// <summary>
    /// Deletes the user after the same lock and administrator check as SaveAsync, all in one
    /// transaction, so a failed check deletes nothing.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken ct) => ContentSql.TransactionAsync(factory, async (connection, transaction) =>
    {
        await LockAsync(connection, transaction, ct);
        await ProtectLastAdmin(connection, transaction, id, ct);

        // The guard is evaluated after the row lock.
        await ContentSql.CommandAsync(connection, transaction, "DELETE FROM web_users WHERE id=@id", ct, ("id", id));
    }, ct);

    /// <summary>
    /// Returns true only when exactly one session row was inserted. The INSERT ... SELECT copies
    /// the user only when both id and version match, so a user changed or deleted since the caller
    /// read it gets no session and false.
    /// </summary>
    public async Task<bool> CreateSessionAsync(string tokenHash, Guid userId, long version, DateTimeOffset expires, CancellationToken ct)
    {
        var created = false;
        await ContentSql.TransactionAsync(factory, async (connection, transaction) =>
        {
            await LockAsync(connection, transaction, ct);
            // Expired sessions of all users are purged on each session creation, under the lock.
            await ContentSql.CommandAsync(connection, transaction, "DELETE FROM web_user_sessions WHERE expires_at_utc < UTC_TIMESTAMP(6)", ct);
            await using var command = new MySqlCommand("INSERT INTO web_user_sessions (token_hash,user_id,expires_at_utc)\nSELECT @hash,id,@expires FROM web_users WHERE id=@id AND version=@version", connection, transaction);
            command.Parameters.AddWithValue("hash", tokenHash);
            command.Parameters.AddWithValue("id", userId.ToString("D"));
            command.Parameters.AddWithValue("expires", expires.UtcDateTime);
            command.Parameters.AddWithValue("version", version);
            created = await command.ExecuteNonQueryAsync(ct) == 1;
        }, ct);
        return created;
    }

    /// <summary>
    /// A session counts only while its expiry is strictly later than now; an unknown or expired
    /// token returns null.
    /// </summary>
    public async Task<WebUser?> FindSessionAsync(string tokenHash, DateTimeOffset now, CancellationToken ct) => (await ContentSql.QueryAsync(factory, "SELECT u.* FROM web_users u JOIN web_user_sessions s ON s.user_id=u.id\nWHERE s.token_hash=@hash AND s.expires_at_utc>@now", Read, ct, ("hash", tokenHash), ("now", now))).SingleOrDefault();
    /// <summary>
    /// Runs without the mutation lock; an unknown hash deletes no rows.
    /// </summary>
    public Task DeleteSessionAsync(string tokenHash, CancellationToken ct) => ContentSql.ExecuteAsync(factory, "DELETE FROM web_user_sessions WHERE token_hash=@hash", ct, ("hash", tokenHash));
}
