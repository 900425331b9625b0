using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using PelroVik.Contracts;
using PelroVik.Stubs.LocomotiveDatabase;

namespace PelroVik.Server.Tests;

/// <summary>
/// One running server for the whole test assembly, built by Program.Main's own code (WebApplicationFactory
/// runs the entry point and takes the host it builds) on Kestrel, as the shipped appsettings.json configures it,
/// with these changes: its own MariaDB database (on PELROVIK_TEST_DB's server, named pelrovik_test_server_*,
/// created empty so the start runs every migration and the seeding, dropped at the end), both endpoints (HTTP/1.1
/// and the gRPC HTTP/2 one) on free loopback ports, a temporary media folder and the locomotive-database
/// stand-in (stubs/locomotive-database) on a free loopback port.
/// Use it through [Collection(ServerCollection.Name)].
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private WebApplicationFactory<Program>? factory;

    /// <summary>
    /// The prefix plus 8 hex digits of a new Guid. This keeps runs sharing one MariaDB server
    /// apart, and the name contains only characters that need no escaping inside backticks.
    /// </summary>
    public string DatabaseName { get; } = "pelrovik_test_server_" + Guid.NewGuid().ToString("N")[..8];
    public string ConnectionString { get; private set; } = "";
    public string MediaRoot { get; } = Path.Combine(Path.GetTempPath(), "pelrovik-server-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>A copy of the stand-in's data that tests may change (it reads the files on every request).</summary>
    public string LocomotiveDatabaseData => Path.Combine(MediaRoot, "lokdb");
    public LocomotiveDatabaseStub LocomotiveDatabase { get; private set; } = null!;
    public Uri HttpAddress { get; private set; } = null!;
    /// <summary>The HTTP/2 endpoint that adapters connect to over gRPC.</summary>
    public Uri GrpcAddress { get; private set; } = null!;
    public IServiceProvider Services => factory!.Services;
    /// <summary>Signed in as the seeded "Admin" user (every permission), sending the web-client request header.</summary>
    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var value = Environment.GetEnvironmentVariable("PELROVIK_TEST_DB");
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException("PELROVIK_TEST_DB is not set: the server tests need a MariaDB connection string (see .ci/run).");
        // Connecting without a database lets the test database be dropped and created.
        var server = new MySqlConnectionStringBuilder(value) { Database = "" };
        await using (var connection = new MySqlConnection(server.ConnectionString))
        {
            await connection.OpenAsync();
            // Dropping first clears any database left under the same name. utf8mb4 stores every
            // Unicode character.
            await using var command = new MySqlCommand($"DROP DATABASE IF EXISTS `{DatabaseName}`; CREATE DATABASE `{DatabaseName}` CHARACTER SET utf8mb4", connection);
            await command.ExecuteNonQueryAsync();
        }
        // Set only after the database exists. DisposeAsync drops the database only when this is
        // non-empty.
        ConnectionString = new MySqlConnectionStringBuilder(value) { Database = DatabaseName }.ConnectionString;

        CopyDirectory(LocomotiveDatabaseStub.DefaultDataDirectory, LocomotiveDatabaseData);
        LocomotiveDatabase = await LocomotiveDatabaseStub.StartAsync(0, LocomotiveDatabaseData);

        var settings = new Dictionary<string, string?>
        {
            ["Kestrel:Endpoints:Http:Url"] = "http://127.0.0.1:0",
            ["Kestrel:Endpoints:Grpc:Url"] = "http://127.0.0.1:0",
            ["Database:Host"] = server.Server,
            ["Database:Port"] = server.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["Database:User"] = server.UserID,
            ["Database:Password"] = server.Password,
            ["Database:Database"] = DatabaseName,
            ["Media:RootPath"] = Path.Combine(MediaRoot, "media"),
            ["LocomotiveDatabase:BaseUrl"] = LocomotiveDatabase.BaseUrl.ToString(),
        };
        factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(settings));
            builder.ConfigureLogging(logging => logging.ClearProviders());
        });
        // Real Kestrel, unlike the in-memory test server, gives addresses that a plain HttpClient
        // and the gRPC adapter can reach. StartServer must run before the addresses are read.
        factory.UseKestrel();
        factory.StartServer();
        // The HTTP/1.1 endpoint is the one that answers an HTTP/1.1 request; the other speaks HTTP/2 only.
        var addresses = factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Select(address => new Uri(address.TrimEnd('/') + "/")).ToArray();
        // A request to the HTTP/2-only endpoint fails with HttpRequestException, which is ignored.
        // If no endpoint answers, the Single below throws.
        using (var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
            foreach (var address in addresses)
            {
                try { using var live = await probe.GetAsync(new Uri(address, "health/live")); if (live.IsSuccessStatusCode) HttpAddress = address; }
                catch (HttpRequestException) { }
            }
        GrpcAddress = addresses.Single(address => address != HttpAddress);

        // The client must exist before WaitAsync, which sends through it.
        Client = CreateClient();
        // Readiness waits for the migrations and seeding, so it gets up to 60 s.
        using var ready = await WaitAsync("health/ready", TimeSpan.FromSeconds(60));
        // The seeded Admin signs in by id alone, without a password.
        var admin = (await Client.GetFromJsonAsync<LoginUserDto[]>("api/v1/login-users"))!.First(user => user.Name == "Admin");
        (await Client.PostAsJsonAsync("api/v1/session", new UserLoginRequest(admin.Id))).EnsureSuccessStatusCode();
    }

    /// <summary>A new client on the HTTP endpoint with its own cookies (signed out) and the web-client request header.</summary>
    public HttpClient CreateClient()
    {
        // Each client has its own cookie container, so one client's session never reaches another.
        var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = HttpAddress, Timeout = TimeSpan.FromSeconds(30) };
        // Without this header the server refuses changes as coming from another site.
        client.DefaultRequestHeaders.Add("X-ObraLin-Request", "Web");
        return client;
    }

    /// <summary>Polls a path until it answers with success (bounded).</summary>
    public async Task<HttpResponseMessage> WaitAsync(string path, TimeSpan timeout)
    {
        // After the deadline, the last response is returned even when it failed. The caller
        // disposes it.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            var response = await Client.GetAsync(path);
            if (response.IsSuccessStatusCode || DateTime.UtcNow > deadline) return response;
            response.Dispose();
            await Task.Delay(100);
        }
    }

    public async Task DisposeAsync()
    {
        Client?.Dispose();
        if (factory is not null) await factory.DisposeAsync();
        if (LocomotiveDatabase is not null) await LocomotiveDatabase.DisposeAsync();
        if (ConnectionString.Length > 0)
        {
            await using var connection = new MySqlConnection(ConnectionString);
            await connection.OpenAsync();
            await using var command = new MySqlCommand($"DROP DATABASE IF EXISTS `{DatabaseName}`", connection);
            await command.ExecuteNonQueryAsync();
        }
        // A media folder that cannot be deleted is left behind rather than failing the run.
        try { Directory.Delete(MediaRoot, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static void CopyDirectory(string source, string target)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            // The relative layout under the source is kept under the target.
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }
    }
}

[CollectionDefinition(Name)]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
    public const string Name = "server";
}
