using System.Threading.Channels;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PelroVik.Adapter.LocoNet;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Protocol.LocoNet;
using PelroVik.Stubs.LocoNet;

namespace PelroVik.Adapter.LocoNet.Tests;

public class LocoNetAdapterRuntimeTests
{
    [Fact]
    public async Task LocomotiveCommandAcquiresASlotSetsTheSpeedAndDirectionAndIsObserved()
    {
        await using var rig = await AdapterRig.StartAsync();
        var context = Guid.NewGuid().ToString();
        var id = Guid.NewGuid().ToString();
        // RequestFullState with the locomotive definitions registers them with the runtime. The
        // speed and direction commands below name the locomotive only by its id, so this sync has
        // to come first.
        var sync = new LocomotiveCommand { CommandId = Guid.NewGuid().ToString(), ContextId = context, Kind = LocomotiveCommandKind.RequestFullState };
        sync.Locomotives.Add(new LocomotiveDefinition { LocomotiveId = id, DigitalAddress = 3 });
        rig.Runtime.Handle(sync);
        // Waiting for the snapshot also drains any messages published before it, so later waits
        // see only what follows.
        var snapshot = (await rig.Next(message => message.FullStateSnapshot is not null)).FullStateSnapshot;
        Assert.Equal(id, Assert.Single(snapshot.Locomotives).LocomotiveId);

        var speed = new LocomotiveCommand { CommandId = Guid.NewGuid().ToString(), ContextId = context, LocomotiveId = id, Kind = LocomotiveCommandKind.SetLocomotiveSpeed, NormalizedSpeed = 0.5 };
        rig.Runtime.Handle(speed);
        // Matching on CommandId ties the observation to this command rather than to any other
        // state change.
        var observed = (await rig.Next(message => message.LocomotiveStateChanged?.CommandId == speed.CommandId)).LocomotiveStateChanged;

        // The third argument compares to three decimal places, so a small rounding difference in
        // the returned speed still passes.
        Assert.Equal(0.5, observed.Speed, 3);
        Assert.Equal(LocomotiveDirection.Forward, observed.Direction); // a fresh slot (DIRF 0) reads forward

        var direction = new LocomotiveCommand { CommandId = Guid.NewGuid().ToString(), ContextId = context, LocomotiveId = id, Kind = LocomotiveCommandKind.SetLocomotiveDirection, Direction = LocomotiveDirection.Forward };
        rig.Runtime.Handle(direction);
        await rig.Next(message => message.LocomotiveStateChanged?.CommandId == direction.CommandId);

        Assert.Equal((1, (byte)64, true, true), rig.Station.Locomotive(3));
        // Hex[..6] keeps the first six hex characters, the first three bytes, of each frame. The
        // list must match in content and order, so any extra, missing or reordered frame fails the
        // test.
        Assert.Equal(["BF0003", "BA0101", "A00140", "A10100"], rig.Station.Received.Select(frame => frame.Hex[..6]));
    }

    [Fact]
    public async Task FullStateIsPublishedWhenALocomotiveGetsNoSlot()
    {
        await using var rig = await AdapterRig.StartAsync();
        for (var address = 1001; address <= 1119; address++) // every one of the stand-in's slots 1-119 taken
            rig.Station.Receive(LocomotiveAddressRequestMessage.Create(address).Frame.Bytes.Span);
        var id = Guid.NewGuid().ToString();
        var sync = new LocomotiveCommand { CommandId = Guid.NewGuid().ToString(), ContextId = Guid.NewGuid().ToString(), Kind = LocomotiveCommandKind.RequestFullState };
        sync.Locomotives.Add(new LocomotiveDefinition { LocomotiveId = id, DigitalAddress = 3 });
        rig.Runtime.Handle(sync);

        var snapshot = (await rig.Next(message => message.FullStateSnapshot is not null)).FullStateSnapshot;
        // Even without a slot, the locomotive stays in the published snapshot.
        Assert.Equal(id, Assert.Single(snapshot.Locomotives).LocomotiveId);
        Assert.Equal(0, rig.Station.Locomotive(3).Slot);
    }

    [Fact]
    public async Task AccessoryCommandSwitchesWithLongAcknowledgementOrFailsWithItsReason()
    {
        await using var rig = await AdapterRig.StartAsync();
        var context = Guid.NewGuid().ToString();
        var id = Guid.NewGuid().ToString();
        var definition = new AccessoryDefinition { AccessoryId = id };
        // Builds three mappings for one accessory. Two are valid states on address 5 that differ
        // only in Closed; the third uses address 4000, which the runtime must refuse as
        // invalid_address when that state is requested.
        foreach (var (state, address, closed) in new[] { ("straight", 5, true), ("diverging", 5, false), ("broken", 4000, true) })
        {
            var mapping = new AccessoryStateMapping { State = state };
            mapping.OutputCommands.Add(new AccessoryOutputCommand { Address = address, Closed = closed, Active = true });
            definition.StateMappings.Add(mapping);
        }
        var sync = new AccessoryCommand { CommandId = Guid.NewGuid().ToString(), ContextId = context, Kind = AccessoryCommandKind.RequestAccessoryFullState };
        sync.Accessories.Add(definition);
        rig.Runtime.Handle(sync);
        await rig.Next(message => message.AccessoryFullStateSnapshot is not null);

        // A local factory, so each request gets a fresh CommandId while sharing the context and
        // accessory id.
        AccessoryCommand Set(string state) => new() { CommandId = Guid.NewGuid().ToString(), ContextId = context, AccessoryId = id, Kind = AccessoryCommandKind.SetAccessoryState, TargetState = state };
        var diverging = Set("diverging");
        rig.Runtime.Handle(diverging);
        Assert.Equal("diverging", (await rig.Next(message => message.AccessoryStateChanged?.CommandId == diverging.CommandId)).AccessoryStateChanged.ObservedState);
        // Only the diverging request has been sent so far, so exactly two frames are expected,
        // compared by their first three bytes.
        Assert.Equal(["B00410", "B00400"], rig.Station.Received.Select(frame => frame.Hex[..6]));

        // "unknown" has no mapping at all, while "broken" has one whose address the runtime
        // rejects; each failure is matched to its own command by CommandId.
        foreach (var (state, reason) in new[] { ("unknown", "unmapped_state"), ("broken", "invalid_address") })
        {
            var command = Set(state);
            rig.Runtime.Handle(command);
            Assert.Equal(reason, (await rig.Next(message => message.AccessoryCommandFailed?.CommandId == command.CommandId)).AccessoryCommandFailed.Reason);
        }
    }

    /// <summary>
    /// Each case sends one system command and waits for the state change tied to it. It then asks
    /// for the system state and expects the same state to be reported again.
    /// </summary>
    [Theory]
    [InlineData(DigitalSystemCommandKind.TrackPowerOff, DigitalSystemState.DigitalSystemTrackPowerOff)]
    [InlineData(DigitalSystemCommandKind.EmergencyIdle, DigitalSystemState.DigitalSystemEmergencyIdle)]
    public async Task SystemCommandReachesTheStationAndItsSlotZeroStatusComesBack(DigitalSystemCommandKind kind, DigitalSystemState expected)
    {
        await using var rig = await AdapterRig.StartAsync();
        var context = Guid.NewGuid().ToString();
        var command = new DigitalSystemCommand { CommandId = Guid.NewGuid().ToString(), ContextId = context, Kind = kind };
        rig.Runtime.Handle(command);
        Assert.Equal(expected, (await rig.Next(message => message.DigitalSystemStateChanged?.CommandId == command.CommandId)).DigitalSystemStateChanged.State);

        rig.Runtime.Handle(new DigitalSystemCommand { CommandId = Guid.NewGuid().ToString(), ContextId = context, Kind = DigitalSystemCommandKind.RequestDigitalSystemState });
        // The status that answers RequestDigitalSystemState is matched by an empty CommandId,
        // which tells it apart from the observation tied to the command above.
        var status = await rig.Next(message => message.DigitalSystemStateChanged is { CommandId: "" });
        Assert.Equal(expected, status.DigitalSystemStateChanged.State);
    }

    [Fact]
    public async Task FrameInFlightCompletesAsDisconnectedWhenTheSessionEnds()
    {
        // A 10-second echo timeout keeps the frame waiting for an echo that never comes, so only
        // the session cancellation can complete it.
        var options = Options.Create(new LocoNetOptions { EchoTimeoutMs = 10_000 });
        await using var transport = new FakeLocoNetTransport(); // takes every write, never echoes
        await transport.ConnectAsync(CancellationToken.None);
        var scheduler = new LocoNetSendScheduler(transport, options, new LocoNetDiagnostics(new LocoNetFrameMonitor(options.Value.FrameMonitorCapacity)));
        using var session = new CancellationTokenSource();
        // The session loop must be running for the queued frame to reach the transport.
        var running = scheduler.RunSessionAsync(session.Token);
        var send = scheduler.EnqueueAsync(LocoNetFrame.Create(0x83));
        // Cancelling only after the transport holds the frame makes the test cover a frame in
        // flight, not one still queued. SpinUntil returns false after 10 seconds, which fails the
        // assert.
        Assert.True(SpinWait.SpinUntil(() => transport.Transmitted.Count > 0, TimeSpan.FromSeconds(10)));
        await session.CancelAsync();

        // WaitAsync bounds the wait, so a send that never completes fails with a timeout instead
        // of hanging.
        Assert.Equal(LocoNetSendStatus.Disconnected, (await send.WaitAsync(TimeSpan.FromSeconds(10))).Status);
        // Awaiting the session task confirms that the loop itself ends after cancellation.
        await running;
    }

    /// <summary>The adapter's classes wired as Program.cs wires them, on a serial port whose far end is the stand-in.</summary>
    private sealed class AdapterRig : IAsyncDisposable
    {
        /// <summary>
        /// Every message the runtime publishes lands here. The channel is unbounded, so TryWrite in
        /// the publish callback never refuses for lack of room.
        /// </summary>
        private readonly Channel<AdapterMessage> messages = Channel.CreateUnbounded<AdapterMessage>();
        private readonly PseudoTerminalPort port;
        private readonly LocoNetConnectionService connection;

        /// <summary>
        /// Mirrors the program's wiring. The transport is shared by the scheduler and the
        /// connection service, the diagnostics by the scheduler and the runtime, and the scheduler
        /// by the runtime and the connection service.
        /// </summary>
        private AdapterRig()
        {
            // Station is an auto-property with an initializer, which runs before this constructor
            // body, so it already exists when the port receives it.
            port = new PseudoTerminalPort(Station);
            var options = Options.Create(new LocoNetOptions { SerialPort = port.SlavePath });
            var transport = new SerialLocoNetTransport(options);
            var diagnostics = new LocoNetDiagnostics(new LocoNetFrameMonitor(options.Value.FrameMonitorCapacity));
            var scheduler = new LocoNetSendScheduler(transport, options, diagnostics);
            Runtime = new LocoNetAdapterRuntime(scheduler, diagnostics, TimeProvider.System, NullLogger<LocoNetAdapterRuntime>.Instance);
            connection = new LocoNetConnectionService(transport, scheduler, TimeProvider.System, NullLogger<LocoNetConnectionService>.Instance);
        }

        public LocoNetCommandStation Station { get; } = new();
        public LocoNetAdapterRuntime Runtime { get; }

        /// <summary>
        /// Order matters here. The publish callback is attached before the runtime starts, and the
        /// rig is returned only after a HardwareConnectionChanged with Available true, so every
        /// test starts against a connected adapter.
        /// </summary>
        public static async Task<AdapterRig> StartAsync()
        {
            var rig = new AdapterRig();
            rig.Runtime.Connected(message => rig.messages.Writer.TryWrite(message));
            await rig.Runtime.StartAsync(CancellationToken.None);
            await rig.connection.StartAsync(CancellationToken.None);
            // The connected notification is consumed here, so tests never see it.
            await rig.Next(message => message.HardwareConnectionChanged is { Available: true });
            return rig;
        }

        /// <summary>
        /// Reads messages in arrival order and drops each one that does not match; a dropped
        /// message cannot be awaited later. If nothing matches within 10 seconds, ReadAsync throws
        /// OperationCanceledException and the test fails.
        /// </summary>
        public async Task<AdapterMessage> Next(Func<AdapterMessage, bool> match)
        {
            // One timeout covers the whole search, not each read.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            while (true)
            {
                var message = await messages.Reader.ReadAsync(timeout.Token);
                if (match(message)) return message;
            }
        }

        /// <summary>
        /// Stops the connection before the runtime and disposes the port last, the reverse of
        /// startup.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await connection.StopAsync(CancellationToken.None);
            await Runtime.StopAsync(CancellationToken.None);
            Runtime.Dispose();
            port.Dispose();
        }
    }
}
