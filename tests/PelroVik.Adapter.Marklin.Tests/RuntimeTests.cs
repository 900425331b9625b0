using System.Threading.Channels;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Protocol.MarklinCan;
using PelroVik.Stubs.MarklinCs3;

namespace PelroVik.Adapter.Marklin.Tests;

/// <summary>The running mode's command handling, wired as MarklinProgram wires it, against the CS3 stand-in.</summary>
public sealed class RuntimeTests
{
    /// <summary>
    /// Owns the channel of published messages and the two services; disposing it stops only the
    /// connection service.
    /// </summary>
    private sealed class Adapter : IAsyncDisposable
    {
        private readonly Channel<AdapterMessage> messages = Channel.CreateUnbounded<AdapterMessage>();
        public required MarklinConnectionService Connection { get; init; }
        public required MarklinAdapterRuntime Runtime { get; init; }

        public static async Task<Adapter> StartAsync(MarklinCs3Stub stub)
        {
            // Host and bind address stay on loopback and point at the stub's port, and a fixed
            // CanUid gives the adapter a fixed CAN identity.
            var options = Options.Create(new MarklinOptions
            {
                Host = "127.0.0.1", SendPort = stub.Port, ReceivePort = 0, LocalBindAddress = "127.0.0.1",
                CanUid = 0x1234_5678, DiscoveryWindowMs = 100
            });
            var connection = new MarklinConnectionService(options, new MarklinTransportFactory(options), new MarklinCanDiagnostics(),
                new MarklinCanFrameMonitor(1000), TimeProvider.System, NullLoggerFactory.Instance, NullLogger<MarklinConnectionService>.Instance);
            var runtime = new MarklinAdapterRuntime(connection, new MarklinCapabilities(), options, TimeProvider.System,
                NullLogger<MarklinAdapterRuntime>.Instance, new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance));
            var adapter = new Adapter { Connection = connection, Runtime = runtime };
            var online = new TaskCompletionSource();
            // The handler is attached before StartAsync so the first non-null session cannot be
            // missed; null sessions are ignored.
            connection.SessionChanged += session => { if (session is not null) online.TrySetResult(); };
            // Messages are captured from here on, including those published during setup.
            runtime.Connected(message => adapter.messages.Writer.TryWrite(message));
            await connection.StartAsync(CancellationToken.None);
            // Waits up to 10 seconds for a session; a timeout throws and fails the test.
            await online.Task.WaitAsync(TimeSpan.FromSeconds(10));
            return adapter;
        }

        /// <summary>
        /// Loops until select returns non-null, dropping every message before that one. The
        /// 10-second limit covers the whole wait.
        /// </summary>
        public async Task<T> NextAsync<T>(Func<AdapterMessage, T?> select) where T : class
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            while (true)
                if (select(await messages.Reader.ReadAsync(timeout.Token)) is { } value) return value;
        }

        public async ValueTask DisposeAsync() => await Connection.StopAsync(CancellationToken.None);
    }

    /// <summary>
    /// Each command gets a fresh CommandId and ContextId, and LocomotiveId defaults to empty for
    /// commands with no target.
    /// </summary>
    private static LocomotiveCommand Command(LocomotiveCommandKind kind, string locomotiveId = "") => new()
    {
        Kind = kind, LocomotiveId = locomotiveId, CommandId = Guid.NewGuid().ToString(), ContextId = Guid.NewGuid().ToString()
    };

    /// <summary>
    /// Registers one locomotive with functions 0 and 1. It returns the id only after the snapshot
    /// answering this request arrives, so the runtime knows the locomotive before the next command.
    /// </summary>
    private static async Task<string> SynchronizeAsync(Adapter adapter, string protocol, int address, string reference)
    {
        var id = Guid.NewGuid().ToString();
        var population = Command(LocomotiveCommandKind.RequestFullState);
        population.Locomotives.Add(new LocomotiveDefinition
        {
            LocomotiveId = id, DecoderProtocol = protocol, DigitalAddress = address, ExternalReference = reference, FunctionNumbers = { 0, 1 }
        });
        adapter.Runtime.Handle(population);
        await adapter.NextAsync(message => message.FullStateSnapshot is { } snapshot && snapshot.CommandId == population.CommandId ? snapshot : null);
        return id;
    }

    /// <summary>
    /// Gives the expected LocId for each protocol: DCC 3 as 0xC003 (0xC000 + 3), MM2 24 as 0x0018
    /// (24 itself), and mfx 6 with reference "mfx:7c7c1234" as 0x4006 (0x4000 + 6).
    /// </summary>
    [Theory]
    [InlineData("dcc", 3, "", 0xC003u)]
    [InlineData("mm2", 24, "", 0x0018u)]
    [InlineData("mfx", 6, "mfx:7c7c1234", 0x4006u)]
    public async Task SpeedCommandBecomesCanFrameAtStationAndObservationBack(string protocol, int address, string reference, uint locId)
    {
        await using var stub = MarklinCs3Stub.Start();
        await using var adapter = await Adapter.StartAsync(stub);
        var id = await SynchronizeAsync(adapter, protocol, address, reference);

        var command = Command(LocomotiveCommandKind.SetLocomotiveSpeed, id);
        command.NormalizedSpeed = 0.5;
        adapter.Runtime.Handle(command);
        var observation = await adapter.NextAsync(message =>
            message.LocomotiveStateChanged is { } value && value.CommandId == command.CommandId ? value : null);

        Assert.Equal(id, observation.LocomotiveId);
        Assert.Equal(0.5, observation.Speed);
        Assert.Equal(LocomotiveDirection.Forward, observation.Direction);
        // The predicate counts only speed messages that carry a speed, and exactly one such
        // message must have reached the stub.
        var sent = Assert.Single(stub.Received.OfType<MarklinLocomotiveSpeedMessage>(), value => value.Speed is not null);
        // A normalized speed of 0.5 must arrive as 500.
        Assert.Equal((locId, (ushort?)500), (sent.LocId, sent.Speed));
    }

    [Fact]
    public async Task MfxLocomotiveMissingFromStationRosterFailsWithoutFrame()
    {
        await using var stub = MarklinCs3Stub.Start();
        await using var adapter = await Adapter.StartAsync(stub);
        // The reference names an mfx UID that the failure below expects the stub's roster not to
        // hold.
        var id = await SynchronizeAsync(adapter, "mfx", 7, "mfx:0badf00d");

        var command = Command(LocomotiveCommandKind.SetLocomotiveFunction, id);
        command.FunctionNumber = 1;
        command.FunctionOn = true;
        adapter.Runtime.Handle(command);
        var failure = await adapter.NextAsync(message =>
            message.LocomotiveCommandFailed is { } value && value.CommandId == command.CommandId ? value : null);

        Assert.Equal("mfx-binding-unavailable", failure.Reason);
        // Only function messages that carry a value count as switching, and none may have reached
        // the stub.
        Assert.DoesNotContain(stub.Received.OfType<MarklinLocomotiveFunctionMessage>(), value => value.Value is not null);
    }

    [Fact]
    public async Task TrackPowerCommandSwitchesStationAndReportsState()
    {
        await using var stub = MarklinCs3Stub.Start();
        await using var adapter = await Adapter.StartAsync(stub);

        var command = new DigitalSystemCommand
        {
            Kind = DigitalSystemCommandKind.TrackPowerOn, CommandId = Guid.NewGuid().ToString(), ContextId = Guid.NewGuid().ToString()
        };
        adapter.Runtime.Handle(command);
        var observation = await adapter.NextAsync(message =>
            message.DigitalSystemStateChanged is { } value && value.CommandId == command.CommandId ? value : null);

        Assert.Equal(DigitalSystemState.DigitalSystemTrackPowerOn, observation.State);
        // The stub's own system state must have moved to Go as well.
        Assert.Equal(MarklinSystemSubcommand.Go, stub.SystemState);

        // Emergency stop all comes as a locomotive command; the system state it leaves is reported in the system context.
        var stop = Command(LocomotiveCommandKind.EmergencyStopAll);
        adapter.Runtime.Handle(stop);
        var halted = await adapter.NextAsync(message =>
            message.DigitalSystemStateChanged is { } value && value.CommandId == stop.CommandId ? value : null);
        // The emergency-stop report carries the earlier system command's ContextId rather than the
        // stop command's own, although its CommandId is the stop's.
        Assert.Equal((DigitalSystemState.DigitalSystemEmergencyIdle, command.ContextId), (halted.State, halted.ContextId));
    }

    [Fact]
    public async Task AccessoryCommandSwitchesTheMappedOutputAtTheStation()
    {
        await using var stub = MarklinCs3Stub.Start();
        await using var adapter = await Adapter.StartAsync(stub);
        var id = Guid.NewGuid().ToString();
        var definition = new AccessoryDefinition { AccessoryId = id, DecoderProtocol = "dcc" };
        definition.StateMappings.Add(new AccessoryStateMapping { State = "straight", OutputCommands = { new AccessoryOutputCommand { Address = 12, Closed = true, Active = true } } });
        definition.StateMappings.Add(new AccessoryStateMapping { State = "diverging", OutputCommands = { new AccessoryOutputCommand { Address = 12, Closed = false, Active = true } } });
        var population = new AccessoryCommand
        {
            Kind = AccessoryCommandKind.RequestAccessoryFullState, CommandId = Guid.NewGuid().ToString(), ContextId = Guid.NewGuid().ToString(), Accessories = { definition }
        };
        adapter.Runtime.Handle(population);
        // Any accessory snapshot ends this wait; its CommandId is not checked.
        await adapter.NextAsync(message => message.AccessoryFullStateSnapshot);

        var command = new AccessoryCommand
        {
            Kind = AccessoryCommandKind.SetAccessoryState, AccessoryId = id, TargetState = "diverging",
            CommandId = Guid.NewGuid().ToString(), ContextId = population.ContextId
        };
        adapter.Runtime.Handle(command);
        var observation = await adapter.NextAsync(message =>
            message.AccessoryStateChanged is { } value && value.CommandId == command.CommandId ? value : null);

        Assert.Equal("diverging", observation.ObservedState);
        var sent = Assert.Single(stub.Received.OfType<MarklinAccessorySwitchMessage>());
        // Address 12 arrives as LocId 0x380B, which is 0x3800 + 11. The diverging mapping's Closed
        // false arrives as position 0 and Active as power 1, with a switch time of 20.
        Assert.Equal((0x380Bu, (byte)0, (byte)1, (ushort?)20), (sent.LocId, sent.Position, sent.Power, sent.SwitchTime));
    }
}
