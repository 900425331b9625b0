/*
 * Holds MariaDB connection settings with their defaults and builds an opened MySqlConnection from
 * them on each call. The caller owns the returned connection and must dispose it.
 */
using Microsoft.Extensions.Options;
using MySqlConnector;

namespace PelroVik.Infrastructure.MariaDb;

public sealed class MariaDbOptions
{
    public string Host { get; set; } = "localhost";
    public uint Port { get; set; } = 3306;
    public string Database { get; set; } = "pelrovik";
    public string User { get; set; } = "pelrovik";
    public string Password { get; set; } = "";
    public uint ConnectionTimeoutSeconds { get; set; } = 5;
}

public sealed class MariaDbConnectionFactory(IOptions<MariaDbOptions> options)
{
    public async Task<MySqlConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // Options are read on every call, so each connection uses the current values.
        var settings = options.Value;
        var builder = new MySqlConnectionStringBuilder
        {
            Server = settings.Host,
            Port = settings.Port,
            Database = settings.Database,
            UserID = settings.User,
            Password = settings.Password,
            ConnectionTimeout = settings.ConnectionTimeoutSeconds,
            DefaultCommandTimeout = 30,
            DateTimeKind = MySqlDateTimeKind.Utc
        };
        var connection = new MySqlConnection(builder.ConnectionString);
        // If opening fails, the connection is disposed before the exception is rethrown, so the
        // caller never receives a half-open connection.
        try { await connection.OpenAsync(cancellationToken); return connection; }
        catch { await connection.DisposeAsync(); throw; }
    }
}
