/*
 * Runs a migration pass over one open connection, with a server-side named lock so that only one
 * session migrates a database at a time. InitializeAsync must be called first: it opens the
 * connection, takes the lock and creates the bookkeeping tables. Every other member goes through
 * Connection and throws until then. ApplyAsync records a migration as started, runs its script,
 * then marks it applied. DisposeAsync releases the lock, if held, and closes the connection.
 */
using MySqlConnector;
using System.Data;
using System.Data.Common;

namespace PelroVik.Infrastructure.MariaDb;

public sealed class MariaDbMigrationSession(MariaDbConnectionFactory factory,
    TimeProvider timeProvider) : IMigrationSession, IAsyncDisposable
{
    /// <summary>
    /// Set by InitializeAsync. It stays null until then, and DisposeAsync then has nothing to do.
    /// </summary>
    private MySqlConnection? connection;
    /// <summary>
    /// Becomes true only when GET_LOCK returns 1, so DisposeAsync releases only a lock this session
    /// took.
    /// </summary>
    private bool lockHeld;

    private MySqlConnection Connection =>
        connection ?? throw new InvalidOperationException("Migration session is not initialized.");

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        connection=await factory.OpenAsync(cancellationToken);
        // GET_LOCK waits up to 30 seconds and returns 1 when the lock is obtained. The lock name
        // includes the database name, so sessions on different databases of one server do not
        // block each other.
        await using(var acquire=new MySqlCommand("SELECT GET_LOCK(@name, 30);",Connection))
        {
            acquire.Parameters.AddWithValue("@name",connection.Database+":migrations");
            lockHeld=Convert.ToInt32(await acquire.ExecuteScalarAsync(cancellationToken))==1;
            if(!lockHeld)
                throw new InvalidOperationException("Could not acquire the migration lock.");
        }

        // Runs before the installation statement because that statement's EXISTS subquery reads
        // schema_migrations.
        await using var bootstrap=new MySqlCommand("""
            CREATE TABLE IF NOT EXISTS schema_migrations (
                filename VARCHAR(255) NOT NULL PRIMARY KEY,
                checksum CHAR(64) NOT NULL,
                status VARCHAR(16) NOT NULL,
                started_at_utc DATETIME(6) NOT NULL,
                applied_at_utc DATETIME(6) NULL
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
            """,Connection);
        await bootstrap.ExecuteNonQueryAsync(cancellationToken);
        // installation_defaults holds at most one row, since its id is checked to equal 1. INSERT
        // IGNORE keeps any existing row. A new row is 'skipped' when schema_migrations already has
        // entries and 'pending' when it is empty.
        await using var installation=new MySqlCommand("""
            CREATE TABLE IF NOT EXISTS installation_defaults (
                id TINYINT NOT NULL PRIMARY KEY CHECK (id = 1),
                status VARCHAR(16) NOT NULL CHECK (status IN ('pending','completed','skipped'))
            ) ENGINE=InnoDB;
            INSERT IGNORE INTO installation_defaults (id,status)
            SELECT 1, CASE WHEN EXISTS (SELECT 1 FROM schema_migrations) THEN 'skipped' ELSE 'pending' END;
            """,Connection);
        await installation.ExecuteNonQueryAsync(cancellationToken);
    }

    public Task InitializeDefaultContentAsync(CancellationToken cancellationToken)
    {
        // Runs on the session's own connection, so seeding happens while the migration lock is
        // held.
        return DefaultContentSeeder.InitializeAsync(Connection,timeProvider.GetUtcNow(),cancellationToken);
    }

    /// <summary>
    /// Returns every recorded migration, whatever its status, sorted by filename.
    /// </summary>
    public async Task<IReadOnlyList<MigrationHistory>> ReadHistoryAsync(CancellationToken cancellationToken)
    {
        await using var command=new MySqlCommand(
            "SELECT filename, checksum, status FROM schema_migrations ORDER BY filename;",Connection);
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        var result=new List<MigrationHistory>();
        while(await reader.ReadAsync(cancellationToken))
            result.Add(new MigrationHistory(reader.GetString(0),reader.GetString(1),reader.GetString(2)));
        return result;
    }

    public async Task ApplyAsync(SqlMigration migration,CancellationToken cancellationToken)
    {
        // The 'started' row is written before the script runs, so a failed script leaves that row
        // behind. A later insert for the same filename then fails on the filename primary key.
        await using(var started=new MySqlCommand("""
            INSERT INTO schema_migrations (filename, checksum, status, started_at_utc)
            VALUES (@filename, @checksum, 'started', @now);
            """,Connection))
        {
            started.Parameters.AddWithValue("@filename",migration.Filename);
            started.Parameters.AddWithValue("@checksum",migration.Checksum);
            started.Parameters.AddWithValue("@now",timeProvider.GetUtcNow().UtcDateTime);
            await started.ExecuteNonQueryAsync(cancellationToken);
        }

        // The script runs outside any transaction opened here.
        await using(var script=new MySqlCommand(migration.Sql,Connection))
            await script.ExecuteNonQueryAsync(cancellationToken);

        // The transaction covers only the status update that marks the migration applied.
        await using var transaction=await Connection.BeginTransactionAsync(cancellationToken);
        await using var applied=new MySqlCommand("""
            UPDATE schema_migrations SET status = 'applied', applied_at_utc = @now
            WHERE filename = @filename;
            """,Connection,transaction);
        applied.Parameters.AddWithValue("@filename",migration.Filename);
        applied.Parameters.AddWithValue("@now",timeProvider.GetUtcNow().UtcDateTime);
        await applied.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        if(connection is null)
            return;
        try
        {
            // A 2-second timeout and CancellationToken.None keep the release short and independent
            // of any cancelled caller token. The finally block closes the connection even if the
            // release throws.
            if(lockHeld && connection.State==ConnectionState.Open)
            {
                await using var release=new MySqlCommand("SELECT RELEASE_LOCK(@name);",connection)
                {
                    CommandTimeout=2
                };
                release.Parameters.AddWithValue("@name",connection.Database+":migrations");
                await release.ExecuteScalarAsync(CancellationToken.None);
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }
}
