/*
 * Drives the SignalR control hub against the shared server with a simulated adapter attached,
 * checking that hub commands reach the adapter and that its observations come back as hub
 * broadcasts. Each test subscribes unbounded channels to the broadcast events before StartAsync,
 * then reads them with Next, which skips messages that don't match until one does or ten seconds
 * pass. The control content and context are reloaded after an adapter registers, so the first
 * command runs through Retried inside Eventually and is sent again while the hub refuses it with a
 * control_content or control_context error. A refused command reaches the client as a HubException
 * whose message ends with the error code.
 */
using System.Net.Http.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;

namespace PelroVik.Server.Tests;

[Collection(ServerCollection.Name)]
public sealed class ControlHubTests(ServerFixture server)
{
    [Fact]
    public async Task HubDrivesALocomotiveSwitchesTrackPowerAndBroadcastsTheState()
    {
        // Waits until the server has recorded the adapter as a digital system before the hub
        // connects.
        await using var adapter = await SimulatedAdapter.StartAsync(server);
        await adapter.RegisteredAsync();
        await using var hub = new HubConnectionBuilder().WithUrl(new Uri(server.HttpAddress, "hubs/control")).Build();
        var locomotives = Channel.CreateUnbounded<LocomotiveRuntimeUpdate>();
        var systems = Channel.CreateUnbounded<DigitalSystemRuntimeState>();
        var statuses = Channel.CreateUnbounded<SystemStatus>();
        // Handlers are attached before StartAsync, so no broadcast sent after the connection opens
        // is missed.
        hub.On<LocomotiveRuntimeUpdate>("LocomotiveRuntimeStateChanged", update => locomotives.Writer.TryWrite(update));
        hub.On<DigitalSystemRuntimeState>("DigitalSystemStateChanged", state => systems.Writer.TryWrite(state));
        hub.On<SystemStatus>("SystemStatusChanged", status => statuses.Writer.TryWrite(status));
        await hub.StartAsync();

        // The seeded active setup's "Lok 3" becomes available once the simulator has answered the full-state request.
        // (The roster reload after the adapter's registration may still refuse the first command: it is sent again.)
        var (snapshot, speed) = await AdapterLinkTests.Eventually(async () => await hub.InvokeAsync<ControlSnapshot>("GetControlSnapshot") is { } value &&
            value.AdapterId == adapter.Id && value.Locomotives.Any(l => l.Data.Name == "Lok 3") && value.Locomotives.All(l => l.Runtime.Availability == "available")
            ? await Retried(value, () => hub.InvokeAsync<ControlCommandResult>("SetSpeed", new ControlCommandRequest(Guid.NewGuid(), value.Locomotives.Single(l => l.Data.Name == "Lok 3").Data.Id, Speed: 0.5, ContextId: value.ContextId)))
            : null);
        // Lok 3 is taken from the snapshot that was current when the retried command was accepted.
        var lok = snapshot.Locomotives.Single(l => l.Data.Name == "Lok 3");
        Assert.True(speed.Accepted);
        // The adapter must have received the speed as 0.5 in normalized form.
        Assert.Equal(0.5, (await Next(adapter.LocomotiveCommands, c => c.Kind == LocomotiveCommandKind.SetLocomotiveSpeed)).NormalizedSpeed);
        // The broadcast's observed speed comes from the simulator echoing the speed command.
        await Next(locomotives, update => update.State.LocomotiveId == lok.Data.Id && update.State.ObservedSpeed == 0.5);

        // Emergency stop names no locomotive, so Guid.Empty is passed as the id.
        await hub.InvokeAsync<ControlCommandResult>("EmergencyStopAll", new ControlCommandRequest(Guid.NewGuid(), Guid.Empty, ContextId: snapshot.ContextId));
        var stop = await Next(adapter.LocomotiveCommands, c => c.Kind == LocomotiveCommandKind.EmergencyStopAll);
        // The stop command must list Lok 3 among its locomotives.
        Assert.Contains(stop.Locomotives, definition => definition.LocomotiveId == lok.Data.Id.ToString());
        // The simulator sends no observation for an emergency stop, so this waits for the desired
        // speed of 0, not an observed one.
        await Next(locomotives, update => update.State.LocomotiveId == lok.Data.Id && update.State.DesiredSpeed == 0);

        // Waits until the hub reports the digital system as available; its context id is used for
        // the power command.
        var system = await AdapterLinkTests.Eventually(async () => await hub.InvokeAsync<DigitalSystemRuntimeState>("GetDigitalSystemState") is { Availability: "available" } value ? value : null);
        await hub.InvokeAsync<ControlCommandResult>("TrackPowerOn", new DigitalSystemCommandRequest(Guid.NewGuid(), system.ContextId));
        await Next(adapter.SystemCommands, c => c.Kind == DigitalSystemCommandKind.TrackPowerOn);
        // The simulator echoes track power on as a state change, which the hub broadcasts.
        await Next(systems, state => state.State == "track-power-on");

        // A status broadcast that includes this adapter must show it as connected.
        var status = await Next(statuses, value => value.Adapters.Any(a => a.AdapterId == adapter.Id));
        Assert.Equal("connected", status.Adapters.Single(a => a.AdapterId == adapter.Id).Status);
    }

    [Fact]
    public async Task HubSwitchesAnAccessoryAndRunsARoute()
    {
        // Uses the active setup's track plan; the null-forgiving Value throws if there is no
        // active setup or it has no plan.
        var plan = (await server.Client.GetFromJsonAsync<SystemStatus>("api/v1/system/status"))!.ActiveSetup!.TrackPlanId!.Value;
        var created = await server.Client.PostAsJsonAsync($"api/v1/track-plans/{plan}/accessories", new AccessoryRequest("Hub lamp", AccessoryType: "light", Addresses: [new AccessoryAddressDto(0, 40)]));
        var lamp = (await created.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<AccessoryDto>())!;
        // A non-toggleable route with one step that switches the lamp off.
        var posted = await server.Client.PostAsJsonAsync($"api/v1/track-plans/{plan}/accessory-routes", new AccessoryRouteRequest("Hub route", "", 0, [new AccessoryRouteStepRequest(lamp.Id, "off", 1)], Toggleable: false));
        var route = (await posted.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<AccessoryRouteDto>())!;
        // The finally block deletes the route and lamp even if the test fails. The adapter is
        // created inside try, so it is disposed before the cleanup runs.
        try
        {
            await using var adapter = await SimulatedAdapter.StartAsync(server);
            await adapter.RegisteredAsync();
            await using var hub = new HubConnectionBuilder().WithUrl(new Uri(server.HttpAddress, "hubs/control")).Build();
            var executions = Channel.CreateUnbounded<AccessoryRouteExecution>();
            var accessories = Channel.CreateUnbounded<AccessoryRuntimeUpdate>();
            hub.On<AccessoryRouteExecution>("AccessoryRouteExecutionChanged", execution => executions.Writer.TryWrite(execution));
            hub.On<AccessoryRuntimeUpdate>("AccessoryStateChanged", update => accessories.Writer.TryWrite(update));
            await hub.StartAsync();

            var (snapshot, on) = await AdapterLinkTests.Eventually(async () => await hub.InvokeAsync<AccessoryControlSnapshot>("GetAccessorySnapshot") is { } value &&
                value.AdapterId == adapter.Id && value.Accessories.Any(a => a.Data.Id == lamp.Id && a.Runtime.Availability == "available")
                ? await Retried(value, () => hub.InvokeAsync<ControlCommandResult>("SetAccessoryState", new AccessoryCommandRequest(Guid.NewGuid(), lamp.Id, "on", value.ContextId)))
                : null);
            Assert.True(on.Accepted);
            // The adapter must have received the "on" target state.
            Assert.Equal("on", (await Next(adapter.AccessoryCommands, c => c.Kind == AccessoryCommandKind.SetAccessoryState)).TargetState);
            await Next(accessories, update => update.State.AccessoryId == lamp.Id && update.State.ObservedState == "on");

            // The execution is reported as running as soon as it starts; completion arrives later
            // as a broadcast.
            var started = await hub.InvokeAsync<AccessoryRouteExecution>("ExecuteAccessoryRoute", new AccessoryRouteExecutionRequest(Guid.NewGuid(), route.Id, snapshot.ContextId));
            Assert.Equal("running", started.Status);
            // Only this execution's completed message counts; earlier status messages are skipped.
            await Next(executions, execution => execution.ExecutionId == started.ExecutionId && execution.Status == "completed");
            // The route's "off" step must be observed on the lamp.
            await Next(accessories, update => update.State.AccessoryId == lamp.Id && update.State.ObservedState == "off");
        }
        finally
        {
            (await server.Client.DeleteAsync($"api/v1/accessory-routes/{route.Id}")).EnsureSuccessStatusCode();
            (await server.Client.DeleteAsync($"api/v1/accessories/{lamp.Id}")).EnsureSuccessStatusCode();
        }
    }

    [Fact]
    public async Task RefusedCommandReachesTheClientAsItsCode()
    {
        // No adapter is started here, and the context id below is random.
        await using var hub = new HubConnectionBuilder().WithUrl(new Uri(server.HttpAddress, "hubs/control")).Build();
        await hub.StartAsync();
        // A context id the runtime does not know is refused with a HubException.
        var error = await Assert.ThrowsAsync<HubException>(() =>
            hub.InvokeAsync<ControlCommandResult>("TrackPowerOn", new DigitalSystemCommandRequest(Guid.NewGuid(), Guid.NewGuid())));
        Assert.EndsWith("control_context", error.Message);
    }

    /// <summary>The command's result, or null while the runtime refuses it because its content or context is being reloaded.</summary>
    private static async Task<Tuple<TSnapshot, ControlCommandResult>?> Retried<TSnapshot>(TSnapshot snapshot, Func<Task<ControlCommandResult>> command)
    {
        // Wrapped in Tuple, a reference type, because Eventually requires a class. HubExceptions
        // with other codes are not caught and fail the test.
        try { return Tuple.Create(snapshot, await command()); }
        catch (HubException error) when (error.Message.EndsWith("control_content") || error.Message.EndsWith("control_context")) { return null; }
    }

    private static async Task<T> Next<T>(Channel<T> channel, Func<T, bool> match)
    {
        // After ten seconds ReadAsync throws OperationCanceledException, which fails the test.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var value = await channel.Reader.ReadAsync(timeout.Token);
            // Messages that don't match are consumed and dropped, so a later Next call on the same
            // channel never sees them.
            if (match(value)) return value;
        }
    }
}
