/*
 * Tests backup export, preview and restore on a second server instance, so that a restore, which
 * replaces the whole database and ends every session, cannot disturb the shared ServerFixture.
 * BackupServer creates an empty database from the PELROVIK_TEST_DB connection string, starts the
 * application with in-memory configuration overrides, waits for readiness and signs in as Admin.
 * BackupTests uses it as a class fixture. A round trip exports an archive, adds content, previews
 * the archive to get a staged id, restores it, and checks that the later content is gone while the
 * media survive. Altered archives are refused at preview with an error code.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using PelroVik.Contracts;

namespace PelroVik.Server.Tests;

/// <summary>
/// A second server, built by Program's own code on an in-memory test server, with its own database
/// (pelrovik_test_backup) and media folder: a restore replaces the whole database and ends every session.
/// </summary>
public sealed class BackupServer : IAsyncLifetime
{
    /// <summary>
    /// Null until InitializeAsync builds it; DisposeAsync checks for that.
    /// </summary>
    private WebApplicationFactory<Program>? factory;
    /// <summary>
    /// A unique temporary folder per fixture instance, so media from separate runs never mix;
    /// DisposeAsync deletes it.
    /// </summary>
    private readonly string mediaRoot = Path.Combine(Path.GetTempPath(), "pelrovik-backup-tests-" + Guid.NewGuid().ToString("N"));
    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var value = Environment.GetEnvironmentVariable("PELROVIK_TEST_DB")
            ?? throw new InvalidOperationException("PELROVIK_TEST_DB is not set.");
        // Clears the database name so the connection opens on the server alone, where the test
        // database can be dropped and created.
        var server = new MySqlConnectionStringBuilder(value) { Database = "" };
        await using (var connection = new MySqlConnection(server.ConnectionString))
        {
            await connection.OpenAsync();
            // Dropping before creating makes every fixture start from an empty database, whatever
            // an earlier run left behind.
            await using var command = new MySqlCommand("DROP DATABASE IF EXISTS `pelrovik_test_backup`; CREATE DATABASE `pelrovik_test_backup` CHARACTER SET utf8mb4", connection);
            await command.ExecuteNonQueryAsync();
        }
        // These values are added after the application's own configuration sources, so they take
        // precedence over the same keys there.
        var settings = new Dictionary<string, string?>
        {
            ["Database:Host"] = server.Server,
            ["Database:Port"] = server.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["Database:User"] = server.UserID,
            ["Database:Password"] = server.Password,
            ["Database:Database"] = "pelrovik_test_backup",
            ["Media:RootPath"] = mediaRoot,
            ["LocomotiveDatabase:BaseUrl"] = "http://127.0.0.1:9/",
        };
        factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(settings));
            // Removing all logging providers keeps this second server's output out of the test
            // log.
            builder.ConfigureLogging(logging => logging.ClearProviders());
        });
        Client = factory.CreateClient();
        // This header is sent with every request made through the client.
        Client.DefaultRequestHeaders.Add("X-ObraLin-Request", "Web");
        // Polls up to 600 times at 100 ms, about a minute. SignInAsync runs afterwards whether or
        // not readiness was reached.
        for (var attempt = 0; attempt < 600 && !(await Client.GetAsync("health/ready")).IsSuccessStatusCode; attempt++)
            await Task.Delay(100);
        await SignInAsync();
    }

    public async Task SignInAsync()
    {
        // First throws if no login user is named Admin, which fails the fixture.
        var admin = (await Client.GetFromJsonAsync<LoginUserDto[]>("api/v1/login-users"))!.First(user => user.Name == "Admin");
        (await Client.PostAsJsonAsync("api/v1/session", new UserLoginRequest(admin.Id))).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Client is still null if InitializeAsync failed before creating it, hence the
    /// null-conditional call.
    /// </summary>
    public async Task DisposeAsync()
    {
        Client?.Dispose();
        if (factory is not null) await factory.DisposeAsync();
        // Deletes the media folder and everything in it.
        if (Directory.Exists(mediaRoot)) Directory.Delete(mediaRoot, true);
    }
}

/// <summary>
/// Gets its own BackupServer as a class fixture, but stays in ServerCollection so it does not run
/// in parallel with the shared-server tests.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class BackupTests(BackupServer server) : IClassFixture<BackupServer>
{
    private HttpClient Client => server.Client;

    [Fact]
    public async Task RestoreBringsBackTheExportedContentAndMedia()
    {
        // Uploads an image before the export, so the archive holds at least one media file.
        var image = await MediaTests.UploadLocomotiveImageAsync(Client, "Backup locomotive");
        // The archive is taken here; the track plan created next exists only after it.
        var archive = await Client.GetByteArrayAsync("api/v1/backups/export");
        (await Client.PostAsJsonAsync("api/v1/track-plans", new ContentRequest("After backup", "after-backup", ""))).EnsureSuccessStatusCode();

        using var previewed = await Client.PostAsync("api/v1/backups/preview", new ByteArrayContent(archive));
        Assert.Equal(HttpStatusCode.OK, previewed.StatusCode);
        var preview = (await previewed.Content.ReadFromJsonAsync<BackupPreviewDto>())!;
        // One tuple comparison checks both the media file count and the recorded application
        // version.
        Assert.Equal((1, FoundationVersions.Application), (preview.MediaFiles, preview.ApplicationVersion));
        Assert.True(preview.Rows > 0 && preview.MediaBytes > 0);

        // Restores by the preview's staged id, not by sending the archive again.
        using var restored = await Client.PostAsJsonAsync("api/v1/backups/restore", new BackupRestoreRequest(preview.Id));
        Assert.True((await restored.Content.ReadFromJsonAsync<BackupRestoreResult>())!.Restored);
        // The restore ends every session; the staged backup is used up.
        Assert.Null((await Client.GetFromJsonAsync<UserSessionDto>("api/v1/session"))!.User);
        // The restore ended the session, so the next request needs a fresh sign-in.
        await server.SignInAsync();
        // A second restore with the same id finds nothing, because the staged backup was consumed.
        using (var again = await Client.PostAsJsonAsync("api/v1/backups/restore", new BackupRestoreRequest(preview.Id)))
            Assert.Equal(HttpStatusCode.NotFound, again.StatusCode);

        // Treats a null list as empty. The plan added after the export must be gone after the
        // restore.
        Assert.DoesNotContain(await Client.GetFromJsonAsync<TrackPlanDto[]>("api/v1/track-plans") ?? [], plan => plan.Slug == "after-backup");
        // Trimming the leading slash makes the URL relative to the client's base address rather
        // than to the host root.
        using var thumbnail = await Client.GetAsync(image.ThumbnailUrl.TrimStart('/'));
        Assert.Equal(("image/webp", HttpStatusCode.OK), (thumbnail.Content.Headers.ContentType!.MediaType, thumbnail.StatusCode));
    }

    /// <summary>
    /// Altering a table row must fail the integrity check (backup_invalid); altering the manifest's
    /// format version must fail the version check (backup_version).
    /// </summary>
    [Theory]
    [InlineData("row", "backup_invalid")]
    [InlineData("format", "backup_version")]
    public async Task ChangedArchiveIsRefused(string change, string code)
    {
        // A MemoryStream is writable and seekable, which ZipArchive's Update mode requires.
        var archive = new MemoryStream();
        await (await Client.GetStreamAsync("api/v1/backups/export")).CopyToAsync(archive);
        // leaveOpen keeps the MemoryStream usable after the ZipArchive is disposed and has written
        // its directory.
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Update, leaveOpen: true))
        {
            var path = change == "row" ? "tables/web_users.jsonl" : "manifest.json";
            var entry = zip.GetEntry(path)!;
            string text;
            using (var reader = new StreamReader(entry.Open())) text = await reader.ReadToEndAsync();
            // The entry is deleted and then recreated under the same path with the altered text.
            entry.Delete();
            if (change == "row")
            {
                // Same length, other content: only the checksum tells.
                text = text.Replace("Admin", "Admim");
            }
            else
            {
                var manifest = JsonNode.Parse(text)!;
                // Only formatVersion changes; every other manifest field keeps its exported value.
                manifest["formatVersion"] = 2;
                text = manifest.ToJsonString();
            }
            // The writer is declared after the zip in the same block, so it is disposed and
            // flushed first, before the archive is written out.
            await using var writer = new StreamWriter(zip.CreateEntry(path).Open());
            await writer.WriteAsync(text);
        }
        // ToArray runs after the ZipArchive was disposed, so the bytes include the rewritten
        // entry.
        using var response = await Client.PostAsync("api/v1/backups/preview", new ByteArrayContent(archive.ToArray()));
        Assert.Equal(code, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
    }
}
