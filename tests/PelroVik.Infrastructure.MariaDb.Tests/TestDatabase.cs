/*
 * Gives each MariaDB integration test class a database of its own on the server named by
 * PELROVIK_TEST_DB, and wires the production repositories and services over it.
 * TestDatabase.CreateAsync connects at server level and recreates the database. By default it then
 * runs the embedded migrations and the default content, and from then on its Factory reaches only
 * that database. SeededDatabase keeps one TestDatabase for the lifetime of an xUnit class fixture.
 * Services builds every repository on one factory, with one ContentMutation that all services it
 * creates share.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MySqlConnector;
using PelroVik.Application;

namespace PelroVik.Infrastructure.MariaDb.Tests;

/// <summary>A database of its own on the MariaDB named by PELROVIK_TEST_DB, dropped on dispose.</summary>
public sealed class TestDatabase : IAsyncDisposable
{
    /// <summary>
    /// Holds the server credentials with no database selected, so server-level commands can create
    /// and drop the test database before it exists or after it is gone.
    /// </summary>
    private readonly MySqlConnectionStringBuilder server;

    private TestDatabase(MySqlConnectionStringBuilder server, string name)
    {
        this.server = server;
        Name = name;
        // Reuses the server's host, port and credentials but selects the per-test database, so
        // repository code under test reaches only that database.
        Factory = new MariaDbConnectionFactory(Options.Create(new MariaDbOptions
        {
            Host = server.Server, Port = server.Port, User = server.UserID, Password = server.Password, Database = name
        }));
    }

    public string Name { get; }
    public MariaDbConnectionFactory Factory { get; }

    public static async Task<TestDatabase> CreateAsync(string suffix, bool migrate = true)
    {
        var value = Environment.GetEnvironmentVariable("PELROVIK_TEST_DB");
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException("PELROVIK_TEST_DB is not set: these tests need a MariaDB connection string (see .ci/run).");
        // Clearing Database lets the first connection open before the test database exists; a
        // suffix of "setups" gives a database named pelrovik_test_setups.
        var database = new TestDatabase(new MySqlConnectionStringBuilder(value) { Database = "" }, "pelrovik_test_" + suffix);
        // Dropping first removes a database an earlier run left behind without disposing, so each
        // run starts from an empty schema.
        await database.ServerCommandAsync($"DROP DATABASE IF EXISTS `{database.Name}`; CREATE DATABASE `{database.Name}` CHARACTER SET utf8mb4");
        // Passing migrate as false leaves the database empty, so a test can call MigrateAsync
        // itself with migrations of its choosing.
        if (migrate) await database.MigrateAsync(await SqlMigration.LoadEmbeddedAsync(CancellationToken.None));
        return database;
    }

    /// <summary>Runs the migrations and the first-start content as the server's initialization does.</summary>
    public async Task MigrateAsync(IEnumerable<SqlMigration> migrations)
    {
        // The session stays open until the default content has also been written, so the
        // migrations and the content go through the same session.
        await using var session = new MariaDbMigrationSession(Factory, TimeProvider.System);
        await new MigrationRunner(NullLogger<MigrationRunner>.Instance).RunAsync(session, migrations, CancellationToken.None);
        // Runs after the migrations because the default content is written into the migrated
        // tables.
        await session.InitializeDefaultContentAsync(CancellationToken.None);
    }

    /// <summary>
    /// Returns every row of the result as an array of column values in select order; an empty
    /// result gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<object[]>> QueryAsync(string sql)
    {
        await using var connection = await Factory.OpenAsync(CancellationToken.None);
        await using var command = new MySqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object[]>();
        while (await reader.ReadAsync())
        {
            var row = new object[reader.FieldCount];
            // The array is sized to FieldCount before GetValues fills it, so each row holds all of
            // its columns.
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    private async Task ServerCommandAsync(string sql)
    {
        await using var connection = new MySqlConnection(server.ConnectionString);
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Drops only this test's database over a fresh server-level connection.
    /// </summary>
    public ValueTask DisposeAsync() => new(ServerCommandAsync($"DROP DATABASE IF EXISTS `{Name}`"));
}

/// <summary>One migrated and seeded database shared by the tests of a class.</summary>
public abstract class SeededDatabase(string suffix) : IAsyncLifetime
{
    private TestDatabase? database;
    /// <summary>
    /// Throws when read before InitializeAsync has finished or after creation failed.
    /// </summary>
    public TestDatabase Database => database ?? throw new InvalidOperationException("The test database was not created.");
    public async Task InitializeAsync() => database = await TestDatabase.CreateAsync(suffix);
    /// <summary>
    /// Skips the drop when creation never completed, so a failed setup does not raise a second
    /// error on teardown.
    /// </summary>
    public async Task DisposeAsync() { if (database is not null) await database.DisposeAsync(); }
}

/// <summary>The server's services over the MariaDB repositories.</summary>
public sealed class Services
{
    /// <summary>
    /// Every repository shares the one factory, so all of them read and write the same test
    /// database.
    /// </summary>
    public Services(MariaDbConnectionFactory factory)
    {
        Libraries = new MariaDbRollingStockLibraryRepository(factory);
        Plans = new MariaDbTrackPlanRepository(factory);
        Setups = new MariaDbSetupRepository(factory);
        Systems = new MariaDbDigitalSystemRepository(factory);
        Stock = new MariaDbRollingStockRepository(factory);
        Accessories = new MariaDbAccessoryRepository(factory);
        Elements = new MariaDbTrackElementRepository(factory);
        Users = new MariaDbUserRepository(factory);
        ActiveStore = new MariaDbActiveSetupRepository(factory, TimeProvider.System);
        // Active-setup changes go to a notifier that drops them, so the service runs without any
        // listener.
        Active = new ActiveSetupService(Setups, ActiveStore, Mutations, new NoNotifier(), NullLogger<ActiveSetupService>.Instance);
    }

    /// <summary>
    /// The one instance is passed to every service built below, so they all share the same mutation
    /// object.
    /// </summary>
    public ContentMutation Mutations { get; } = new();
    public MariaDbRollingStockLibraryRepository Libraries { get; }
    public MariaDbTrackPlanRepository Plans { get; }
    public MariaDbSetupRepository Setups { get; }
    public MariaDbDigitalSystemRepository Systems { get; }
    public MariaDbRollingStockRepository Stock { get; }
    public MariaDbAccessoryRepository Accessories { get; }
    public MariaDbTrackElementRepository Elements { get; }
    public MariaDbUserRepository Users { get; }
    public MariaDbActiveSetupRepository ActiveStore { get; }
    public ActiveSetupService Active { get; }

    /// <summary>
    /// Each call, and each service property below, builds a new service over the shared
    /// repositories and Mutations; when media is omitted the service receives null for it.
    /// </summary>
    public RollingStockService RollingStock(IMediaStorage? media = null) =>
        new(Stock, Libraries, Mutations, media!, TimeProvider.System, NullLogger<RollingStockService>.Instance);
    public SetupService SetupService => new(Setups, Libraries, Plans, Mutations, Active, TimeProvider.System, NullLogger<SetupService>.Instance);
    public TrackPlanService TrackPlans => new(Plans, Mutations, Active, TimeProvider.System, NullLogger<TrackPlanService>.Instance);
    public TrackElementService TrackElements => new(Elements, Plans, Accessories, Mutations, TimeProvider.System, NullLogger<TrackElementService>.Instance);
    public DigitalSystemService DigitalSystems => new(Systems, Setups, Mutations, TimeProvider.System);

    private sealed class NoNotifier : IActiveSetupNotifier
    {
        /// <summary>
        /// Completes at once and does nothing with the snapshot.
        /// </summary>
        public Task ChangedAsync(ActiveSetupSnapshot snapshot) => Task.CompletedTask;
    }
}
