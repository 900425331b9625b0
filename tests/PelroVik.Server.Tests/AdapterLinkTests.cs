/*
 * Exercises the gRPC adapter link end to end against the shared server fixture. A simulated
 * adapter, run by the adapter core's AdapterWorker, registers, sends heartbeats, receives commands
 * on the stream and answers them with observations. Raw gRPC calls check that a bad or duplicate
 * registration gets one RegistrationRejected message before the stream ends, and that a session
 * the registry has timed out is closed on its next heartbeat. Server state is read through the
 * HTTP API or the AdapterRuntimeRegistry and polled with Eventually, because registration and
 * status changes land asynchronously. SimulatedAdapter copies every command it handles into
 * unbounded channels that tests await, and its disposal waits until the registry no longer lists
 * it as connecting or connected.
 */
using System.Net.Http.Json;
using System.Threading.Channels;
using Grpc.Net.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PelroVik.Adapter.Core;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Server.Runtime;

namespace PelroVik.Server.Tests;

/// <summary>
/// Joins the ServerCollection so these tests share the one ServerFixture, and xUnit runs them one
/// after another with the other classes in that collection rather than in parallel.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class AdapterLinkTests(ServerFixture server)
{
    [Fact]
    public async Task AdapterRegistersHeartbeatsAndCarriesCommandsOutAndObservationsIn()
    {
        // Disposal at the end of the test stops the worker and waits for the registry to drop the
        // session, so a later test's simulator is the only one the runtime can select.
        await using var adapter = await SimulatedAdapter.StartAsync(server);

        // Yields null until exactly one status entry for this adapter is connected and has a
        // heartbeat, so Eventually keeps polling; SingleOrDefault throws if two matching entries
        // share the id.
        var status = await Eventually(async () => (await server.Client.GetFromJsonAsync<SystemStatus>("api/v1/system/status"))!
            .Adapters.SingleOrDefault(a => a.AdapterId == adapter.Id && a.Status == "connected" && a.LastHeartbeatUtc is not null));
        // Record equality compares every positional value, so the capabilities must come back
        // exactly as SimulatedAdapter declares them in its AdapterIdentity.
        Assert.Equal(new AdapterCapabilities(true, true, false, true, ControlProtocolVersion: 1, AccessoryProtocolVersion: 1, SystemProtocolVersion: 1), status.Capabilities);
        Assert.Equal("simulator", status.AdapterType);

        // The digital-system runtime selects the adapter and asks for its state (a command out);
        // the adapter's answer (an observation in) makes the system available.
        var query = await adapter.SystemCommands.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        // Reading the first system command also removes it from the channel; it must be the state
        // request, not a power command.
        Assert.Equal(DigitalSystemCommandKind.RequestDigitalSystemState, query.Kind);
        // The pattern returns the state only when it is available and bound to this adapter,
        // otherwise null, so polling continues. The simulator starts with track power off, which
        // the next assertion expects.
        var state = await Eventually(async () => await server.Client.GetFromJsonAsync<DigitalSystemRuntimeState>("api/v1/control/digital-system") is { Availability: "available" } value && value.AdapterId == adapter.Id ? value : null);
        Assert.Equal("track-power-off", state.State);

        // The connected adapter is recorded as a digital system.
        var systems = await Eventually(async () => await server.Client.GetStringAsync("api/v1/digital-systems") is { } json && json.Contains(adapter.Id.ToString()) ? json : null);
        // The digital-systems response is checked as raw text, so this passes if the adapter type
        // string appears anywhere in it.
        Assert.Contains("simulator", systems);
    }

    /// <summary>
    /// A null adapterId is replaced by a fresh valid UUID, so each row breaks exactly one field.
    /// For example, the second row sends a valid id with protocol version 2 and expects the version
    /// refusal.
    /// </summary>
    [Theory]
    [InlineData("not-a-uuid", 1u, "Adapter", "AdapterId must be a non-empty UUID.")]
    [InlineData(null, 2u, "Adapter", "Unsupported adapter protocol version.")]
    [InlineData(null, 1u, "", "Registration fields must contain between 1 and 200 characters.")]
    public async Task InvalidRegistrationIsRejected(string? adapterId, uint protocolVersion, string displayName, string reason)
    {
        using var channel = GrpcChannel.ForAddress(server.GrpcAddress);
        using var call = new AdapterConnection.AdapterConnectionClient(channel).Connect();
        // The envelope's ProtocolVersion is always 1 (see Registration); the theory's
        // protocolVersion goes only into the Register payload.
        await call.RequestStream.WriteAsync(Registration(adapterId ?? Guid.NewGuid().ToString(), protocolVersion, displayName));
        // Exactly one response is expected: the rejection with its reason.
        Assert.True(await call.ResponseStream.MoveNext(CancellationToken.None));
        Assert.Equal(reason, call.ResponseStream.Current.RegistrationRejected.Reason);
        // After the rejection the server ends the response stream, so a second MoveNext returns
        // false.
        Assert.False(await call.ResponseStream.MoveNext(CancellationToken.None));
    }

    [Fact]
    public async Task SecondConnectionOfAnActiveAdapterIsRejectedAndATimedOutSessionIsClosed()
    {
        // The same adapter id is used for both connections, so the second registration collides
        // with the first.
        var id = Guid.NewGuid().ToString();
        using var channel = GrpcChannel.ForAddress(server.GrpcAddress);
        using var first = new AdapterConnection.AdapterConnectionClient(channel).Connect();
        await first.RequestStream.WriteAsync(Registration(id, 1, "First"));
        Assert.True(await first.ResponseStream.MoveNext(CancellationToken.None));
        // An accepted registration carries a non-empty session id.
        Assert.NotEmpty(first.ResponseStream.Current.RegistrationAccepted.SessionId);
        // Capabilities are sent only after the acceptance has been read.
        await first.RequestStream.WriteAsync(new AdapterMessage { ProtocolVersion = 1, Capabilities = new() { Feedback = true } });

        using var second = new AdapterConnection.AdapterConnectionClient(channel).Connect();
        // The first session is still open here, which is what triggers the duplicate refusal.
        await second.RequestStream.WriteAsync(Registration(id, 1, "Second"));
        Assert.True(await second.ResponseStream.MoveNext(CancellationToken.None));
        Assert.Equal("AdapterId already has an active connection.", second.ResponseStream.Current.RegistrationRejected.Reason);

        // Once the heartbeat timeout has disconnected the session, its next heartbeat ends the stream.
        var registry = server.Services.GetRequiredService<AdapterRuntimeRegistry>();
        // Waits until the registry shows the first session as connected, so the timeout check
        // below acts on a live session.
        await Eventually(() => Task.FromResult(registry.Snapshot().SingleOrDefault(a => a.AdapterId.ToString() == id && a.Status == "connected")));
        // Calls the timeout check directly with a zero allowance instead of waiting out a real
        // heartbeat interval.
        registry.CheckTimeouts(TimeSpan.Zero);
        await first.RequestStream.WriteAsync(new AdapterMessage { ProtocolVersion = 1, Heartbeat = new() });
        // WaitAsync bounds the wait to ten seconds, so a stream that stays open fails the test
        // with a TimeoutException instead of hanging it.
        Assert.False(await first.ResponseStream.MoveNext(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10)));
        // The registry keeps the entry after the timeout and marks it disconnected; Single throws
        // if the entry was removed or duplicated.
        Assert.Equal("disconnected", registry.Snapshot().Single(a => a.AdapterId.ToString() == id).Status);
    }

    /// <summary>
    /// The envelope version is fixed at 1 and only the payload's version varies. For example, 2u
    /// gives envelope 1 and payload 2, which the server refuses as unsupported.
    /// </summary>
    private static AdapterMessage Registration(string adapterId, uint protocolVersion, string displayName) => new()
    {
        ProtocolVersion = 1,
        Register = new() { AdapterId = adapterId, AdapterType = "test", AdapterVersion = "1.0", ProtocolVersion = protocolVersion, Hostname = "localhost", DisplayName = displayName },
    };

    /// <summary>Polls until the value is there (bounded).</summary>
    internal static async Task<T> Eventually<T>(Func<Task<T?>> read, int seconds = 10) where T : class
    {
        // Gives a 10-second budget by default. With 50 ms pauses that is roughly 200 reads before
        // the TimeoutException.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            // Any non-null result ends the wait at once. An exception thrown by read is not
            // retried; it propagates to the caller.
            if (await read() is { } value) return value;
            // The deadline is checked after each read, so read always runs at least once, and once
            // more when the deadline falls during the last delay.
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The expected state was not reached.");
            await Task.Delay(50);
        }
    }
}

/// <summary>
/// A development simulator adapter (type "simulator", which the runtime selects when the active setup names no
/// digital system) run by the adapter core's own AdapterWorker: it confirms each command with the observation a
/// command station would report.
/// </summary>
internal sealed class SimulatedAdapter : IAdapterCommandHandler, IAdapterAccessoryCommandHandler, IAdapterSystemCommandHandler, IAsyncDisposable
{
    /// <summary>
    /// Owns the gRPC session and calls back into this object through the three handler interfaces
    /// it is given.
    /// </summary>
    private readonly AdapterWorker worker;
    /// <summary>
    /// Null until the worker reports a connection; until then every ?.Invoke below drops its
    /// observation.
    /// </summary>
    private Action<AdapterMessage>? emit;
    /// <summary>
    /// One counter shared by all three handlers and incremented with Interlocked, so every
    /// observation gets a larger revision than the one before (the first is 1, the next 2, and so
    /// on).
    /// </summary>
    private long revision;
    /// <summary>
    /// Starts with track power off, which is the state AdapterLinkTests expects the runtime to
    /// report after its first state request.
    /// </summary>
    private DigitalSystemState state = DigitalSystemState.DigitalSystemTrackPowerOff;

    private readonly ServerFixture server;

    /// <summary>
    /// Passes this object as the locomotive, accessory and system handler, so every command the
    /// worker receives arrives at one of the Handle methods below.
    /// </summary>
    private SimulatedAdapter(ServerFixture server, Uri grpcAddress)
    {
        this.server = server;
        // The Id initializer runs before the constructor body, so AdapterId already holds the
        // generated GUID here. The 200 ms heartbeat keeps the registry's last-heartbeat time
        // fresh.
        var options = new AdapterOptions { AdapterId = Id, ServerGrpcUrl = grpcAddress.ToString(), DisplayName = "Test simulator", HeartbeatInterval = TimeSpan.FromMilliseconds(200) };
        var identity = new AdapterIdentity("simulator", "1.0", new AdapterCapabilities(true, true, false, true, ControlProtocolVersion: 1, AccessoryProtocolVersion: 1, SystemProtocolVersion: 1));
        worker = new AdapterWorker(Options.Create(options), identity, TimeProvider.System, NullLogger<AdapterWorker>.Instance, commands: this, accessories: this, system: this);
    }

    /// <summary>
    /// Fixed per instance; tests use it to pick this adapter's entries out of status responses.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>
    /// Unbounded and never completed, so TryWrite in the handlers always succeeds and never blocks
    /// the worker.
    /// </summary>
    public Channel<LocomotiveCommand> LocomotiveCommands { get; } = Channel.CreateUnbounded<LocomotiveCommand>();
    public Channel<DigitalSystemCommand> SystemCommands { get; } = Channel.CreateUnbounded<DigitalSystemCommand>();
    public Channel<AccessoryCommand> AccessoryCommands { get; } = Channel.CreateUnbounded<AccessoryCommand>();

    /// <summary>
    /// The constructor is private, so this is how an adapter is made. The worker is started before
    /// the instance is returned.
    /// </summary>
    public static async Task<SimulatedAdapter> StartAsync(ServerFixture server)
    {
        var adapter = new SimulatedAdapter(server, server.GrpcAddress);
        await adapter.worker.StartAsync(CancellationToken.None);
        return adapter;
    }

    /// <summary>Waits until the server has recorded the adapter as a digital system (a content change that reloads the control rosters).</summary>
    public Task RegisteredAsync() => AdapterLinkTests.Eventually(async () => await server.Client.GetStringAsync("api/v1/digital-systems") is { } json && json.Contains(Id.ToString()) ? json : null);

    /// <summary>
    /// All three Connected callbacks store the same emit delegate, and the last one called wins.
    /// </summary>
    void IAdapterCommandHandler.Connected(Action<AdapterMessage> value) => emit = value;
    void IAdapterSystemCommandHandler.Connected(Action<AdapterMessage> value) => emit = value;
    void IAdapterAccessoryCommandHandler.Connected(Action<AdapterMessage> value) => emit = value;
    /// <summary>
    /// Disconnection leaves emit set; observations produced afterwards go to the old callback.
    /// </summary>
    void IAdapterCommandHandler.Disconnected() { }
    void IAdapterAccessoryCommandHandler.Disconnected() { }
    void IAdapterSystemCommandHandler.Disconnected() { }

    /// <summary>
    /// Records every locomotive command but answers only two kinds. Other kinds, such as
    /// EmergencyStopAll, get no observation.
    /// </summary>
    public void Handle(LocomotiveCommand command)
    {
        LocomotiveCommands.Writer.TryWrite(command);
        // A full-state request gets one observation per listed locomotive, each facing forward
        // with no speed set and its own revision.
        if (command.Kind == LocomotiveCommandKind.RequestFullState)
        {
            var snapshot = new FullStateSnapshot { CommandId = command.CommandId, ContextId = command.ContextId };
            foreach (var locomotive in command.Locomotives)
                snapshot.Locomotives.Add(new LocomotiveObservation { LocomotiveId = locomotive.LocomotiveId, ContextId = command.ContextId, Direction = LocomotiveDirection.Forward, Revision = Interlocked.Increment(ref revision) });
            // The whole snapshot is sent as one message under the request's command and context
            // ids.
            emit?.Invoke(new AdapterMessage { ProtocolVersion = 1, FullStateSnapshot = snapshot });
        }
        else if (command.Kind == LocomotiveCommandKind.SetLocomotiveSpeed)
            emit?.Invoke(new AdapterMessage { ProtocolVersion = 1, LocomotiveStateChanged = new LocomotiveObservation { LocomotiveId = command.LocomotiveId, ContextId = command.ContextId, CommandId = command.CommandId, Speed = command.NormalizedSpeed, Direction = LocomotiveDirection.Forward, Revision = Interlocked.Increment(ref revision) } });
    }

    /// <summary>
    /// Records every accessory command, then answers a full-state request or a state change; other
    /// kinds get no reply.
    /// </summary>
    public void Handle(AccessoryCommand command)
    {
        AccessoryCommands.Writer.TryWrite(command);
        // The local function captures command, so every observation carries the command's context
        // id, and each one increments the shared revision.
        AccessoryObservation Observe(string id, string state, string commandId) => new() { AccessoryId = id, ObservedState = state, CommandId = commandId, ContextId = command.ContextId, ObservationSource = "simulator", Revision = Interlocked.Increment(ref revision) };
        if (command.Kind == AccessoryCommandKind.RequestAccessoryFullState)
        {
            var snapshot = new AccessoryFullStateSnapshot { CommandId = command.CommandId, ContextId = command.ContextId };
            // The full-state snapshot reports each requested accessory as "unknown" with an empty
            // command id.
            snapshot.Accessories.AddRange(command.Accessories.Select(accessory => Observe(accessory.AccessoryId, "unknown", "")));
            emit?.Invoke(new AdapterMessage { ProtocolVersion = 1, AccessoryFullStateSnapshot = snapshot });
        }
        else if (command.Kind == AccessoryCommandKind.SetAccessoryState)
            emit?.Invoke(new AdapterMessage { ProtocolVersion = 1, AccessoryStateChanged = Observe(command.AccessoryId, command.TargetState, command.CommandId) });
    }

    /// <summary>
    /// Answers every system command kind, including the state request, with the current state. Only
    /// the two power commands change that state first.
    /// </summary>
    public void Handle(DigitalSystemCommand command)
    {
        SystemCommands.Writer.TryWrite(command);
        // Any kind other than the two power commands, for example RequestDigitalSystemState,
        // leaves the state as it was.
        if (command.Kind == DigitalSystemCommandKind.TrackPowerOn) state = DigitalSystemState.DigitalSystemTrackPowerOn;
        if (command.Kind == DigitalSystemCommandKind.TrackPowerOff) state = DigitalSystemState.DigitalSystemTrackPowerOff;
        emit?.Invoke(new AdapterMessage { ProtocolVersion = 1, DigitalSystemStateChanged = new DigitalSystemObservation { State = state, CommandId = command.CommandId, ContextId = command.ContextId, Revision = Interlocked.Increment(ref revision) } });
    }

    /// <summary>
    /// Stops and disposes the worker, then waits until the server has noticed the session is gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await worker.StopAsync(CancellationToken.None);
        worker.Dispose();
        // The next test's simulator must be the only one the runtime can select.
        var registry = server.Services.GetRequiredService<AdapterRuntimeRegistry>();
        // Returns the non-null "closed" only when no entry for this Id is connecting or connected;
        // until then it returns null and Eventually keeps polling.
        await AdapterLinkTests.Eventually(() => Task.FromResult(registry.Snapshot().Any(a => a.AdapterId == Id && a.Status is "connecting" or "connected") ? null : "closed"));
    }
}
