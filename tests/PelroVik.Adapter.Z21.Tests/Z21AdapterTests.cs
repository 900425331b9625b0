/*
 * Runs the Z21 adapter program in-process against a Z21StationStub on loopback. It checks the exit
 * codes and console text of the command-line modes. It also checks the UDP packets the stub
 * recorded and the AdapterMessage replies from Z21AdapterRuntime. For the runtime tests, the test
 * builds a host with Z21Program.CreateHost, registers a message callback, starts
 * Z21ConnectionService and waits for a session before sending LocomotiveCommand messages. Test
 * parallelization is off for the assembly: RunAsync swaps the process-wide Console writers, so two
 * tests running at once would mix their captured output.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Protocol.Z21;
using PelroVik.Stubs.Z21;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelroVik.Adapter.Z21.Tests;

/// <summary>The adapter program against the Z21 stand-in on loopback (stubs/z21).</summary>
public class Z21AdapterTests
{
    /// <summary>
    /// Bounds every wait here: each Main run in RunAsync, the session coming online, and each Next
    /// call. A hang fails the test after ten seconds instead of stalling the run.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// An unknown option gives exit code 2 with the usage text. --version is only checked for a
    /// dot, so any dotted version string passes.
    /// </summary>
    [Theory]
    [InlineData("--help", 0, "--test-connection")]
    [InlineData("--version", 0, ".")]
    [InlineData("--bogus", 2, "Usage:")]
    public async Task HelpAndVersionPrintAndExit(string argument, int exitCode, string expected)
    {
        var (code, output) = await RunAsync(argument);

        Assert.Equal(exitCode, code);
        Assert.Contains(expected, output);
    }

    [Fact]
    public async Task TestConnectionQueriesTheStation()
    {
        await using var station = Z21StationStub.Start();

        // The stub's own Port is passed on the command line, so the adapter talks to this stub and
        // not to a fixed port.
        var (code, output) = await RunAsync("--test-connection", "--z21-host", "127.0.0.1", "--z21-port", station.Port.ToString());

        Assert.Equal(0, code);
        Assert.Contains("Connected", output);
        // The labels are padded so the values start at a fixed column. These assertions include
        // the padding, so changing a label's width breaks them.
        Assert.Contains($"Serial number:    {Z21StationStub.SerialNumber}", output);
        Assert.Contains("Hardware:         Z21New", output);
        Assert.Contains("Firmware:         1.43", output);
        // The session asked for the flags the options require, then logged off.
        Assert.Contains(station.ReceivedPackets, packet => packet.Header == Z21Headers.SetBroadcastFlags &&
            packet.Payload.Span.SequenceEqual(Z21Commands.SetBroadcastFlags(new Z21Options().RequiredBroadcastFlags()).Payload.Span));
        // [^1] is the last entry in ReceivedPackets. A logoff there shows that the test-connection
        // run closed its session before exiting.
        Assert.Equal(Z21Headers.Logoff, station.ReceivedPackets[^1].Header);
    }

    [Fact]
    public async Task TestConnectionFailsWhenNoStationAnswers()
    {
        // Starting and then disposing a stub yields a port with nothing listening. The queries go
        // unanswered, and --test-connection must end with exit code 1.
        var station = Z21StationStub.Start();
        var port = station.Port;
        await station.DisposeAsync();

        var (code, _) = await RunAsync("--test-connection", "--z21-host", "127.0.0.1", "--z21-port", port.ToString());

        Assert.Equal(1, code);
    }

    [Fact]
    public async Task DiagnosticsPrintTheConfigurationWithoutConnecting()
    {
        // No stub is started: --diagnostics prints the resolved configuration and succeeds without
        // sending anything to port 21105.
        var (code, output) = await RunAsync("--diagnostics", "--z21-host", "127.0.0.1", "--z21-port", "21105");

        Assert.Equal(0, code);
        Assert.Contains("UDP endpoint:     127.0.0.1:21105", output);
        // The flags are printed comma-separated in this order, so adding or reordering a required
        // flag changes this expected text.
        Assert.Contains("Broadcast flags:  DrivingAndSwitching, RBus, SystemState, CanDetector", output);
    }

    [Fact]
    public async Task LocomotiveCommandBecomesADrivePacketAndAnObservation()
    {
        await using var station = Z21StationStub.Start();
        // The host is built but never run, so the test decides when Z21ConnectionService starts
        // and can subscribe to its events first.
        using var host = Z21Program.CreateHost(Z21CommandLine.Parse(["--z21-host", "127.0.0.1", "--z21-port", station.Port.ToString()]));
        var connection = host.Services.GetRequiredService<Z21ConnectionService>();
        var runtime = host.Services.GetRequiredService<Z21AdapterRuntime>();
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // SessionChanged.
        var online = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // SessionChanged can carry null. Only a non-null session completes the gate, and
        // TrySetResult ignores any later sessions.
        connection.SessionChanged += session => { if (session is not null) online.TrySetResult(); };
        var messages = new System.Collections.Concurrent.BlockingCollection<AdapterMessage>();
        // The callback is registered before StartAsync, so no reply sent after the connection
        // comes up is lost.
        runtime.Connected(messages.Add);
        await connection.StartAsync(CancellationToken.None);
        try
        {
            // Commands are only sent once a session exists.
            // CommandsWhileTheStationIsOfflineReportAFailure shows what Handle reports without
            // one.
            await online.Task.WaitAsync(Timeout);
            var context = Guid.NewGuid().ToString();
            var locomotiveId = Guid.NewGuid().ToString();
            // RequestFullState declares the locomotives: address 3 as DCC with 128 steps and
            // functions 0 and 1, and address 4 as mm with 14 steps. Later commands name only a
            // LocomotiveId, so this sync must come first.
            var sync = new LocomotiveCommand { CommandId = Guid.NewGuid().ToString(), ContextId = context, Kind = LocomotiveCommandKind.RequestFullState };
            sync.Locomotives.Add(new LocomotiveDefinition { LocomotiveId = locomotiveId, DigitalAddress = 3, DecoderProtocol = "dcc", SpeedSteps = 128, FunctionNumbers = { 0, 1 } });
            var motorolaId = Guid.NewGuid().ToString();
            sync.Locomotives.Add(new LocomotiveDefinition { LocomotiveId = motorolaId, DigitalAddress = 4, DecoderProtocol = "mm", SpeedSteps = 14 });
            runtime.Handle(sync);
            // The snapshot answering the sync carries the sync's CommandId. Next discards any
            // messages that come before it.
            Assert.Equal(sync.CommandId, Next(messages, message => message.FullStateSnapshot is not null).FullStateSnapshot.CommandId);

            var drive = new LocomotiveCommand
            {
                CommandId = Guid.NewGuid().ToString(), ContextId = context, LocomotiveId = locomotiveId,
                Kind = LocomotiveCommandKind.SetLocomotiveSpeed, NormalizedSpeed = 0.5,
            };
            runtime.Handle(drive);
            // The observation is picked out by the drive command's CommandId, so other state
            // changes the stub may trigger are skipped.
            var observation = Next(messages, message => message.LocomotiveStateChanged?.CommandId == drive.CommandId).LocomotiveStateChanged;

            // The expected bytes come from the same Z21Commands encoder: address 3, speed 0.5, DCC
            // 128 steps, forward, no stop. Whole encoded packets are compared.
            var expected = Z21Commands.SetLocomotiveDrive(3, 0.5, Z21SpeedStepMode.Dcc128, Z21Direction.Forward, Z21StopKind.None).Encode();
            Assert.Contains(station.ReceivedPackets, packet => packet.Encode().AsSpan().SequenceEqual(expected));
            Assert.Equal((locomotiveId, LocomotiveDirection.Forward, false), (observation.LocomotiveId, observation.Direction, observation.EmergencyStopped));
            Assert.Equal(0.5, observation.Speed);
            // Function 1 was listed in the definition, and its confidence in the observation is
            // "observed".
            Assert.Equal("observed", observation.FunctionConfidence[1]);

            var motorola = new LocomotiveCommand
            {
                CommandId = Guid.NewGuid().ToString(), ContextId = context, LocomotiveId = motorolaId,
                Kind = LocomotiveCommandKind.SetLocomotiveSpeed, NormalizedSpeed = 0.5,
            };
            // Locomotive 4 was declared mm. Driving it must make the adapter send a
            // SetLocomotiveMode packet that sets address 4 to Motorola, compared byte for byte.
            // Its drive packet is not checked.
            runtime.Handle(motorola);
            Next(messages, message => message.LocomotiveStateChanged?.CommandId == motorola.CommandId);
            var mode = Z21Commands.SetLocomotiveMode(4, Z21DecoderMode.Motorola).Encode();
            Assert.Contains(station.ReceivedPackets, packet => packet.Encode().AsSpan().SequenceEqual(mode));
        }
        finally { await connection.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public void CommandsWhileTheStationIsOfflineReportAFailure()
    {
        // No port is given and the connection service is never started, so no session exists when
        // the command arrives.
        using var host = Z21Program.CreateHost(Z21CommandLine.Parse(["--z21-host", "127.0.0.1"]));
        var runtime = host.Services.GetRequiredService<Z21AdapterRuntime>();
        var messages = new System.Collections.Concurrent.BlockingCollection<AdapterMessage>();
        runtime.Connected(messages.Add);
        var command = new LocomotiveCommand
        {
            CommandId = Guid.NewGuid().ToString(), ContextId = Guid.NewGuid().ToString(), LocomotiveId = Guid.NewGuid().ToString(),
            Kind = LocomotiveCommandKind.SetLocomotiveSpeed, NormalizedSpeed = 0.5,
        };

        // Handle does not throw here. The failure arrives as a LocomotiveCommandFailed message
        // with the command's id and the reason z21-command-failed.
        runtime.Handle(command);

        var failed = Next(messages, message => message.LocomotiveCommandFailed is not null).LocomotiveCommandFailed;
        Assert.Equal((command.CommandId, "z21-command-failed"), (failed.CommandId, failed.Reason));
    }

    [Theory]
    [InlineData(Z21LockCode.Unlocked, true)]
    [InlineData(Z21LockCode.Z21StartLocked, false)]
    public void ALockedZ21StartCannotSwitchTrackPower(Z21LockCode code, bool writable)
    {
        // The hardware, firmware and device flags are the same in both rows; only the lock code
        // differs. With Z21StartLocked, Detect turns off locomotive control, accessory control and
        // track power together. Unlocked, all three stay on.
        var capabilities = Z21Capabilities.Detect(Z21HardwareType.Z21Start, new Z21FirmwareVersion(1, 43),
            Z21DeviceCapabilities.Dcc | Z21DeviceCapabilities.LocomotiveCommands | Z21DeviceCapabilities.AccessoryCommands, code);

        Assert.Equal((writable, writable, writable), (capabilities.LocomotiveControl, capabilities.AccessoryControl, capabilities.TrackPower));
    }

    /// <summary>
    /// Take blocks until a message arrives or the token cancels. When ten seconds pass, Take throws
    /// OperationCanceledException and the test fails. Messages that do not match are dropped, so a
    /// later Next cannot see them.
    /// </summary>
    private static AdapterMessage Next(System.Collections.Concurrent.BlockingCollection<AdapterMessage> messages, Func<AdapterMessage, bool> match)
    {
        using var timeout = new CancellationTokenSource(Timeout);
        while (true)
        {
            var message = messages.Take(timeout.Token);
            if (match(message)) return message;
        }
    }

    private static async Task<(int Code, string Output)> RunAsync(params string[] args)
    {
        // The original writers are saved so that finally restores them even if Main throws or
        // times out. Stdout and stderr share one writer, so usage text written to either is
        // captured.
        var original = (Console.Out, Console.Error);
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetError(output);
        // WaitAsync throws TimeoutException if Main has not finished in ten seconds. Main itself
        // keeps running, but the writers are restored anyway.
        try { return (await Z21Program.Main(args).WaitAsync(Timeout), output.ToString()); }
        finally { Console.SetOut(original.Out); Console.SetError(original.Error); }
    }
}
