/*
 * Runs the embedded SQL migrations and the seeded content against MariaDB databases made by
 * TestDatabase and SeededDatabase. It covers three areas. First, migrations building the schema
 * from empty, rerunning without effect, and refusing an applied script whose text changed. Second,
 * default content read back through the repositories. Third, a backup that exports tables in
 * dependency order and restores them. Each fixture class passes its own database name to
 * SeededDatabase, and each xUnit class fixture is created once for its test class.
 */
using PelroVik.Domain;

namespace PelroVik.Infrastructure.MariaDb.Tests;

public sealed class MigrationTests
{
    [Fact]
    public async Task Migrations_build_the_schema_from_nothing_and_rerun_as_a_no_op()
    {
        // With migrate: false the database starts empty, so the first MigrateAsync builds the
        // whole schema.
        await using var database = await TestDatabase.CreateAsync("migrations", migrate: false);
        var migrations = await SqlMigration.LoadEmbeddedAsync(CancellationToken.None);
        Assert.NotEmpty(migrations);
        Assert.All(migrations, migration => Assert.EndsWith(".sql", migration.Filename));

        await database.MigrateAsync(migrations);
        // History must list every migration with its checksum and status "applied". The expected
        // side is sorted ordinally to line up with ORDER BY filename.
        var history = await database.QueryAsync("SELECT filename,checksum,status,applied_at_utc FROM schema_migrations ORDER BY filename");
        Assert.Equal(migrations.Select(m => (m.Filename, m.Checksum, "applied")).OrderBy(m => m.Filename, StringComparer.Ordinal),
            history.Select(row => ((string)row[0], (string)row[1], (string)row[2])));
        // First start: the user lock row and one administrator without password, so someone can sign in and restore needs are met.
        Assert.Single(await database.QueryAsync("SELECT id FROM web_user_mutation_lock WHERE id=1"));
        // Exactly one user exists after migrating. It holds all five permissions and has no
        // password hash.
        var user = Assert.Single(await new MariaDbUserRepository(database.Factory).ListAsync(CancellationToken.None));
        Assert.True(user.EditSystemSettings && user.EditRollingStock && user.EditTrackPlans && user.EditSetups && user.ActivateSetups);
        Assert.Null(user.PasswordHash);

        // After a second run, applied_at_utc is unchanged for every row, so no script was applied
        // again.
        await database.MigrateAsync(migrations);
        Assert.Equal(history.Select(row => row[3]), (await database.QueryAsync("SELECT applied_at_utc FROM schema_migrations ORDER BY filename")).Select(row => row[0]));
    }

    [Fact]
    public async Task A_changed_applied_script_is_refused_before_anything_runs()
    {
        await using var database = await TestDatabase.CreateAsync("migrations_changed");
        var migrations = await SqlMigration.LoadEmbeddedAsync(CancellationToken.None);
        // Only the first script gets an appended CREATE TABLE, so its text no longer matches what
        // this database recorded as applied.
        var changed = migrations.Select((m, i) => i == 0 ? m with { Sql = m.Sql + "\nCREATE TABLE sneaked_in (id INT);" } : m).ToArray();

        // The refusal is an InvalidOperationException naming the changed script's file.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => database.MigrateAsync(changed));
        Assert.Contains(migrations[0].Filename, error.Message);
        // sneaked_in does not exist, so the check failed before any script, changed or not, was
        // run.
        Assert.Empty(await database.QueryAsync("SHOW TABLES LIKE 'sneaked_in'"));
    }
}

public sealed class DefaultContentDatabase() : SeededDatabase("default_content");

public sealed class DefaultContentTests(DefaultContentDatabase fixture) : IClassFixture<DefaultContentDatabase>
{
    [Fact]
    public async Task Default_content_is_seeded_once_and_read_back_through_the_repositories()
    {
        var ct = CancellationToken.None;
        // The single-item assertions below would fail if running the migrations here inserted the
        // default content a second time.
        await fixture.Database.MigrateAsync(await SqlMigration.LoadEmbeddedAsync(ct));
        var services = new Services(fixture.Database.Factory);

        var library = Assert.Single(await services.Libraries.ListAsync(ct));
        Assert.Equal(("Rollmaterial", "rollmaterial", 1), (library.Library.Metadata.Name, library.Library.Metadata.Slug, library.SetupCount));
        var plan = Assert.Single(await services.Plans.ListAsync(ct));
        Assert.Equal(("bahnhof", 1, 1), (plan.TrackPlan.Metadata.Slug, plan.SetupCount, plan.PanelCount));
        var panel = Assert.Single(await services.Plans.ListPanelsAsync(plan.TrackPlan.Id, ct));
        Assert.Equal("bahnhof", panel.Metadata.Slug);
        var setup = await services.SetupService.GetBySlugAsync("start", ct);
        Assert.Equal((library.Library.Id, plan.TrackPlan.Id, "Bahnhof"), (setup.RollingStockLibrary.Id, setup.TrackPlan.Id, setup.TrackPlan.Name));
        // ActiveStore holds the start setup's id as a string, so the seeded setup is the active
        // one.
        Assert.Equal(setup.Setup.Id.ToString(), await services.ActiveStore.ReadAsync(ct));

        var drawing = await services.TrackElements.GetAsync(panel.Id, ct);
        Assert.Equal(15, drawing.Elements.Count);
        var accessories = await services.Accessories.ListAsync(plan.TrackPlan.Id, ct);
        Assert.Equal(["W1", "W2"], accessories.Select(a => a.Data.ShortName));
        Assert.Equal([1, 2], accessories.Select(a => Assert.Single(a.Data.Addresses).Address));
        // Each Turnout element points at one of the two accessories. The id sets are compared
        // after sorting, so element order does not matter.
        Assert.Equal(accessories.Select(a => a.Id).Order(),
            drawing.Elements.Where(e => e.ElementType == TrackElementType.Turnout).Select(e => e.AccessoryId!.Value).Order());
        // Only elements with a non-empty label are kept, in element order.
        Assert.Equal(["Gleis 1", "Gleis 2"], drawing.Elements.Select(e => e.Configuration.Label).Where(l => l.Length > 0));

        var locomotive = Assert.Single((await services.RollingStock().ListAsync(library.Library.Id, new(), ct)).Items);
        Assert.Equal(("Lok 3", "dcc", 3, 128), (locomotive.Locomotive.Data.Name, locomotive.DecoderProtocol, locomotive.DecoderAddress, locomotive.DecoderSpeedSteps));
        var function = Assert.Single(await services.Stock.ListFunctionsAsync(locomotive.Locomotive.Id, ct));
        Assert.Equal(("Licht", "light", FunctionMode.Toggle), (function.Data.Name, function.Data.IconKey, function.Data.Mode));
    }
}

public sealed class BackupDatabase() : SeededDatabase("backup");

public sealed class BackupTests(BackupDatabase fixture) : IClassFixture<BackupDatabase>
{
    [Fact]
    public async Task The_schema_exports_in_dependency_order_and_restores_its_own_backup()
    {
        var ct = CancellationToken.None;
        var backup = new MariaDbBackupDatabase(fixture.Database.Factory);
        var schema = await backup.SchemaAsync(ct);
        // These three tables are left out of the exported schema.
        Assert.DoesNotContain(schema.Tables, t => t.Name is "schema_migrations" or "web_user_sessions" or "media_deletions");
        foreach (var table in schema.Tables)
            Assert.All(table.Parents, parent => Assert.Contains(parent, schema.Tables.TakeWhile(t => t != table).Select(t => t.Name)));

        // Each table's export is kept in memory under its name, and the restore reads it back
        // through the name-to-stream callback.
        var files = new Dictionary<string, byte[]>();
        foreach (var table in schema.Tables)
        {
            using var stream = new MemoryStream();
            await backup.ExportTableAsync(table, stream, ct);
            files[table.Name] = stream.ToArray();
        }
        await backup.RestoreAsync(schema, name => new MemoryStream(files[name]), new Dictionary<string, string>(), [], ct);

        var services = new Services(fixture.Database.Factory);
        var library = Assert.Single(await services.Libraries.ListAsync(ct));
        Assert.Equal("Lok 3", Assert.Single((await services.Stock.ListAsync(library.Library.Id, new(), ct)).Items).Locomotive.Data.Name);
        Assert.Equal(15, (await services.Elements.GetAsync(Assert.Single(await services.Plans.ListPanelsAsync(
            Assert.Single(await services.Plans.ListAsync(ct)).TrackPlan.Id, ct)).Id, ct))!.Elements.Count);
        // The restore leaves ActiveStore without an active setup.
        Assert.Null(await services.ActiveStore.ReadAsync(ct));
    }
}
