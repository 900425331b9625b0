/*
 * Checks the server's start and its edges: migrations and seeding done with readiness reported,
 * the mobile-registration defaults, the --healthcheck mode of Program.Main, and the JSON problem
 * bodies of errors. Every test runs against the shared fixture server; the healthcheck test also
 * opens its own listener on port 8081.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Reflection;
using MySqlConnector;
using PelroVik.Contracts;

namespace PelroVik.Server.Tests;

[Collection(ServerCollection.Name)]
public sealed class StartupTests(ServerFixture server)
{
    [Fact]
    public async Task StartMigratesSeedsAndReportsReady()
    {
        // WaitAsync polls every 100 ms and hands back the last response at the deadline, so the
        // status assertion is what fails if readiness never comes.
        using var ready = await server.WaitAsync("health/ready", TimeSpan.FromSeconds(30));
        Assert.Equal(HttpStatusCode.OK, ready.StatusCode);
        await using (var connection = new MySqlConnection(server.ConnectionString))
        {
            await connection.OpenAsync();
            // Counts only applied migrations; one or more shows the empty database was migrated at
            // start.
            await using var command = new MySqlCommand("SELECT COUNT(*) FROM schema_migrations WHERE status='applied'", connection);
            Assert.True(Convert.ToInt32(await command.ExecuteScalarAsync()) >= 1);
        }
        var libraries = await server.Client.GetFromJsonAsync<LibraryDto[]>("api/v1/rolling-stock-libraries");
        // A non-empty library list shows that seeding ran as well, since the database was created
        // empty.
        Assert.NotEmpty(libraries!);
        var status = await server.Client.GetFromJsonAsync<SystemStatus>("api/v1/system/status");
        Assert.Equal("online", status!.Server.Status);
        Assert.Equal("online", status.Database.Status);
    }

    [Fact]
    public async Task MobileRegistrationReturnsConfiguredDefaults()
    {
        var defaults = await server.Client.GetFromJsonAsync<MobileRegistrationDefaults>("api/v1/mobile/registration");
        // The address stays the shipped 8081 one even though the fixture serves on a free port.
        Assert.Equal(new MobileRegistrationDefaults("http://localhost:8081", "PelroVik"), defaults);
    }

    /// <summary>
    /// --healthcheck probes http://localhost:8081/health/ready (the shipped port). The test server runs on a free port,
    /// so a listener on 127.0.0.1:8081 hands the probe the running server's own answer.
    /// </summary>
    [Fact]
    public async Task HealthcheckProbeReportsTheServersReadiness()
    {
        // Main is not public, so reflection finds it; it is called with one string array, as the
        // process would pass its arguments.
        var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The relay handler reads this flag; set to false, it forwards to a path that does not
        // exist and passes back that failure status.
        var ready = true;
        var relay = WebApplication.CreateSlimBuilder();
        // Clearing the sources keeps the project's configuration, Kestrel endpoints included, from
        // adding listeners to the relay.
        relay.Configuration.Sources.Clear();
        relay.Logging.ClearProviders();
        relay.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 8081));
        await using var app = relay.Build();
        app.MapGet("/health/ready", async () =>
        {
            // The relay returns only the status code of the real server's answer, which is all the
            // probe looks at.
            using var answer = await server.Client.GetAsync(ready ? "health/ready" : "health/missing");
            return Results.StatusCode((int)answer.StatusCode);
        });
        await app.StartAsync();
        // Exit code 0 when the probe gets a success status; Main runs on a pool thread via
        // Task.Run.
        Assert.Equal(0, await Task.Run(() => (int)main.Invoke(null, [new[] { "--healthcheck" }])!));
        ready = false;
        // With the flag off the relay passes back the 404 from health/missing, and the probe exits
        // with 1.
        Assert.Equal(1, await Task.Run(() => (int)main.Invoke(null, [new[] { "--healthcheck" }])!));
        await app.StopAsync();
    }

    [Fact]
    public async Task ContentErrorsBecomeProblemResponses()
    {
        // A random id matches no setup, so the answer is 404 with code not_found in its JSON body.
        using var missing = await server.Client.GetAsync($"api/v1/setups/{Guid.NewGuid()}");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("not_found", (await missing.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>()).GetProperty("code").GetString());
        using var anonymous = server.CreateClient();
        // Creating content needs a session, so the signed-out client gets 401 with code
        // login_required.
        using var refused = await anonymous.PostAsJsonAsync("api/v1/track-plans", new ContentRequest("Plan", "plan", ""));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal("login_required", (await refused.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>()).GetProperty("code").GetString());
    }
}
