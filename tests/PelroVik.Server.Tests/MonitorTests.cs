/*
 * Covers the communication monitor from outside and inside. REST calls are found by a unique
 * marker in their query string. A SignalR client is connected to the control hub and looked up in
 * the client status, monitor and diagnostics endpoints. CommunicationMonitor is also driven
 * directly to test paging, filtering and loss reporting. The hub test ends by stopping the
 * connection and polling until the server drops the client.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using PelroVik.Contracts;
using PelroVik.Server.Monitoring;

namespace PelroVik.Server.Tests;

[Collection(ServerCollection.Name)]
public sealed class MonitorTests(ServerFixture server)
{
    [Fact]
    public async Task RestRequestsAreMonitoredAndExported()
    {
        // A fresh marker makes the search match only this one request.
        var marker = Guid.NewGuid().ToString("N");
        using (var response = await server.Client.GetAsync($"api/v1/setups?marker={marker}")) response.EnsureSuccessStatusCode();
        var snapshot = await server.Client.GetFromJsonAsync<MonitorSnapshot>($"api/v1/monitor?search={marker}");
        var entry = Assert.Single(snapshot!.Entries);
        // The operation shows method and path without the query, yet the search still finds the
        // entry through the marker.
        Assert.Equal(("http", "GET /api/v1/setups", "200"), (entry.SystemId, entry.Operation, entry.Outcome));
        Assert.Contains(snapshot.Systems, system => system.Id == "http");
        var refused = Guid.NewGuid().ToString("N"); // a validation error is recorded as the 400 the client gets
        using (var response = await server.Client.PostAsJsonAsync($"api/v1/rolling-stock-libraries?marker={refused}", new ContentRequest("", "", ""))) Assert.Equal(400, (int)response.StatusCode);
        // The outcome joins the status and the error code.
        Assert.Equal("400 validation", Assert.Single((await server.Client.GetFromJsonAsync<MonitorSnapshot>($"api/v1/monitor?search={refused}"))!.Entries).Outcome);

        using var export = await server.Client.GetAsync($"api/v1/monitor/export?search={marker}");
        Assert.Equal("application/json", export.Content.Headers.ContentType!.MediaType);
        // The download's file name starts with pelrovik-monitor-; the surrounding quotes are
        // trimmed first.
        Assert.StartsWith("pelrovik-monitor-", export.Content.Headers.ContentDisposition!.FileName!.Trim('"'));
        var exported = (await export.Content.ReadFromJsonAsync<MonitorExport>())!;
        // The export keeps the same runtime id, echoes the search filter and holds the single
        // entry with the same sequence.
        Assert.Equal((snapshot.RuntimeId, marker, entry.Sequence), (exported.RuntimeId, exported.Filter.Search, Assert.Single(exported.Entries).Sequence));
    }

    [Fact]
    public async Task HubClientsAreListedWithHeartbeatDrivingCommandAndDiagnostics()
    {
        var metadata = new ClientConnectionMetadata("1.2.3", "Monitor test throttle", "linux");
        // The hub address is built from the client metadata; the name, version and platform appear
        // later in the client status.
        await using var connection = new HubConnectionBuilder().WithUrl(metadata.ControlHubUri(server.HttpAddress)).Build();
        await connection.StartAsync();
        await connection.InvokeAsync("Heartbeat");
        // Random ids, so the server knows neither the locomotive nor the other id.
        var command = new ControlCommandRequest(Guid.NewGuid(), Guid.NewGuid(), Speed: 0.25);
        try { await connection.InvokeAsync<ControlCommandResult>("SetSpeed", command); }
        catch (HubException) { } // an unknown locomotive is refused; the command is still the client's last one

        var status = await server.Client.GetFromJsonAsync<ClientStatusSnapshot>("api/v1/client-status");
        var client = Assert.Single(status!.Clients, client => client.Id == connection.ConnectionId);
        // The kind "app" comes from the server, since the test passes no kind.
        Assert.Equal(("Monitor test throttle", "app", "1.2.3", "linux"), (client.Name, client.Kind, client.Version, client.Platform));
        Assert.NotNull(client.LastHeartbeatUtc);
        Assert.Equal(("SetSpeed", command.LocomotiveId, 0.25), (client.LastDrivingCommand.Operation, client.LastDrivingCommand.LocomotiveId, client.LastDrivingCommand.Speed));
        var monitored = await server.Client.GetFromJsonAsync<MonitorSnapshot>($"api/v1/monitor?system=client:{connection.ConnectionId}");
        // The heartbeat is not listed; only the connection and the SetSpeed command are recorded
        // for this client.
        Assert.Equal(["Connected", "SetSpeed"], monitored!.Entries.Select(entry => entry.Operation));

        var diagnostics = await server.Client.GetFromJsonAsync<ComponentDiagnosticsSnapshot>("api/v1/diagnostics/components");
        Assert.Equal(("ready", "online"), (diagnostics!.Server.Status, diagnostics.Server.DatabaseStatus));
        Assert.Contains(diagnostics.Clients, item => item.Id == client.Id);

        await connection.StopAsync();
        // The server handles the disconnect on its own; wait for it (bounded).
        for (var attempt = 0; attempt < 50 && status!.Clients.Any(item => item.Id == client.Id); attempt++)
        {
            await Task.Delay(100);
            status = await server.Client.GetFromJsonAsync<ClientStatusSnapshot>("api/v1/client-status");
        }
        Assert.DoesNotContain(status!.Clients, item => item.Id == client.Id);
    }

    [Fact]
    public void ReadPagesAfterTheCursorFiltersAndReportsLostEntries()
    {
        var monitor = new CommunicationMonitor(TimeProvider.System);
        // Writing Capacity + 10 entries overwrites the first 10, so the kept sequences start at
        // 11; even indexes go to adapter:a as "Even", odd ones to adapter:b as "Odd".
        var total = CommunicationMonitor.Capacity + 10;
        for (var index = 1; index <= total; index++)
            monitor.Record(index % 2 == 0 ? "adapter:a" : "adapter:b", "A", "gRPC", "out", index % 2 == 0 ? "Even" : "Odd", payload: index.ToString());

        // Cursor 5 points into the overwritten range, so Gap is set and reading resumes at the
        // oldest kept sequence 11, returning 11 to 13 with more to follow.
        var first = monitor.Read(5, null, null, 3);
        Assert.Equal((true, true, 11L, 13L), (first.Gap, first.HasMore, first.OldestSequence, first.Cursor));
        Assert.Equal([11L, 12L, 13L], first.Entries.Select(entry => entry.Sequence));

        // The search "even" matches the operation "Even" regardless of case; the 5000 limit yields
        // 1000 entries, 14 through 2012 in steps of two, so the cursor stops at 2012.
        var page = monitor.Read(first.Cursor, "adapter:a", "even", 5000);
        Assert.Equal((false, true, 2012L, 1000), (page.Gap, page.HasMore, page.Cursor, page.Entries.Count));
        Assert.All(page.Entries, entry => Assert.Equal("Even", entry.Operation));
        // After 4000 the remaining even sequences, 4002 to 5010, make 505 entries; the cursor
        // reaches the newest sequence, total, and HasMore is false.
        var end = monitor.Read(4000, "adapter:a", null, 1000);
        Assert.Equal((false, 505, (long)total), (end.HasMore, end.Entries.Count, end.Cursor));

        // Without a cursor the newest entries are returned.
        var latest = monitor.Read(null, null, null, 2);
        Assert.Equal([(long)total - 1, total], latest.Entries.Select(entry => entry.Sequence));
        // A cursor past the newest sequence is reported as a gap.
        Assert.True(monitor.Read(total + 100, null, null, 1).Gap); // a cursor from another runtime
        // The export holds exactly the retained entries, Capacity of them.
        Assert.Equal(CommunicationMonitor.Capacity, monitor.Export(null, null, DateTimeOffset.UnixEpoch).Entries.Count);
    }
}
