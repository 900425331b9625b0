/*
 * Keeps one sponsoring license string as the sponsoring_license row of system_settings, which can
 * be read, written or removed.
 */
namespace PelroVik.Infrastructure.MariaDb;
using PelroVik.Application;
using MySqlConnector;
public sealed class MariaDbSponsoringLicenseRepository(MariaDbConnectionFactory factory,TimeProvider clock):ISponsoringLicenseRepository {
public Task DeleteAsync(CancellationToken ct)=>ContentSql.ExecuteAsync(factory,"DELETE FROM system_settings WHERE setting_key = 'sponsoring_license'",ct);
/// <summary>
/// Null when the row is absent.
/// </summary>
public async Task<string?> ReadAsync(CancellationToken ct){var rows=await ContentSql.QueryAsync(factory,"SELECT setting_value FROM system_settings WHERE setting_key = 'sponsoring_license'",row=>row.GetString(0),ct);return rows.SingleOrDefault();}
/// <summary>
/// When the insert hits a duplicate key, the existing row's value and timestamp are replaced
/// instead; the time comes from the injected TimeProvider.
/// </summary>
public Task WriteAsync(string license,CancellationToken ct)=>ContentSql.ExecuteAsync(factory,"INSERT INTO system_settings (setting_key, setting_value, updated_at_utc)\nVALUES ('sponsoring_license', @license, @now)\nON DUPLICATE KEY UPDATE setting_value = @license, updated_at_utc = @now",ct,("license",license),("now",clock.GetUtcNow()));
}
