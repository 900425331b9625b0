/*
 * Keeps the active setup id as a single key-value row in system_settings: reading returns its raw
 * string, or null when the row is absent, and writing null deletes the row.
 */
using PelroVik.Application;

namespace PelroVik.Infrastructure.MariaDb;

public sealed class MariaDbActiveSetupRepository(MariaDbConnectionFactory factory, TimeProvider clock) : IActiveSetupRepository
{
    public async Task<string?> ReadAsync(CancellationToken ct) =>
        (await ContentSql.QueryAsync(factory, "SELECT setting_value FROM system_settings WHERE setting_key = 'active_setup_id'",
            row => row.GetString(0), ct)).SingleOrDefault();

    /// <summary>
    /// A non-null id is upserted, so a repeat write overwrites the value and stamps updated_at_utc
    /// from the injected clock.
    /// </summary>
    public Task WriteAsync(Guid? setupId, CancellationToken ct) => setupId is not { } id
    ? ContentSql.ExecuteAsync(factory,
            "DELETE FROM system_settings WHERE setting_key = 'active_setup_id'", ct)
    : ContentSql.ExecuteAsync(factory, """
            INSERT INTO system_settings (setting_key, setting_value, updated_at_utc)
            VALUES ('active_setup_id', @id, @now)
            ON DUPLICATE KEY UPDATE setting_value = @id, updated_at_utc = @now
            """, ct,
            ("id", id), ("now", clock.GetUtcNow()));
}
