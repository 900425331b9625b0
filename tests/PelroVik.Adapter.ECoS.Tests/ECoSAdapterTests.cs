/*
 * Exercises the ECoS adapter against ECoSStationStub on loopback TCP, checking both what the
 * program prints and the text commands the stub records. RunAsync swaps the process console
 * writers to capture ECoSProgram.Main's output, which is why the assembly turns off test
 * parallelization. RunningAdapter builds a host with the adapter's ECoS services and routes each
 * AdapterMessage the runtime emits into a channel; NextAsync reads that channel until a predicate
 * matches. Three runtime tests first start the stub and adapter, wait for hardware availability
 * and bind one locomotive through a full-state sync. They then send a single command and wait for
 * its reply.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Protocol.ECoS;
using PelroVik.Stubs.ECoS;

// The program's entry point writes to the process-wide console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelroVik.Adapter.ECoS.Tests;

public sealed class ECoSAdapterTests
{
    /// <summary>
    /// Upper bound for each NextAsync read, for the second client's transport and for the release
    /// polling loop, so a missing answer fails the test after ten seconds instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private static async Task<(int Code, string Output, string Error)> RunAsync(params string[] args)
    {
        // The current writers are saved so the finally block can restore them even when Main
        // throws; otherwise later tests would keep writing into these StringWriters.
        TextWriter output = Console.Out, error = Console.Error;
        StringWriter capturedOutput = new(), capturedError = new();
        Console.SetOut(capturedOutput);
        Console.SetError(capturedError);
        // The tuple's elements are evaluated left to right, so Main has finished before the
        // captured text is read, and the strings hold everything it printed.
        try { return (await ECoSProgram.Main(args), capturedOutput.ToString(), capturedError.ToString()); }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    /// <summary>
    /// Each row passes one argument; a null expected text stands for the --version case, which is
    /// checked against FoundationVersions.Application followed by a newline.
    /// </summary>
    [Theory]
    [InlineData("--help", 0, "--test-connection       Query ECoS information/status and exit")]
    [InlineData("--version", 0, null)]
    [InlineData("--ecos-port", 2, "Missing value for --ecos-port.")]
    public async Task Help_version_and_bad_arguments(string argument, int code, string? expected)
    {
        var (exit, output, error) = await RunAsync(argument);

        Assert.Equal(code, exit);
        // Output and error are searched together, so a row passes whichever stream the program
        // writes its text to; a bare --ecos-port with no value must end with exit code 2.
        Assert.Contains(expected ?? FoundationVersions.Application + Environment.NewLine, output + error);
    }

    [Fact]
    public async Task Test_connection_reads_information_and_status_from_the_station()
    {
        await using var station = ECoSStationStub.Start(0);

        // The stub's actual port is read back from station.Port and handed to the program as
        // --ecos-port.
        var (exit, output, _) = await RunAsync("--test-connection", "--ecos-port", station.Port.ToString());

        Assert.Equal(0, exit);
        // The test sets none of these values; they come from the stub's answers as the program
        // prints them.
        Assert.Contains($"ECoS:     127.0.0.1:{station.Port} TCP", output);
        Assert.Contains("Protocol version:    0.5", output);
        Assert.Contains("Application version: 4.2.13", output);
        Assert.Contains("Status:              TrackPowerOn", output);
    }

    [Fact]
    public async Task Test_connection_without_a_station_fails_clearly()
    {
        // Starting a listener on port 0 and stopping it at once yields a loopback port that was
        // free a moment ago and now has no listener, so the connection attempt has nothing to
        // reach.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var (exit, _, error) = await RunAsync("--test-connection", "--ecos-port", port.ToString());

        // Exit code 1 here, as opposed to the 2 given for a bad argument, marks a connection
        // failure.
        Assert.Equal(1, exit);
        Assert.StartsWith("Connection failed: ", error);
    }

    [Fact]
    public async Task Diagnostics_print_the_configuration_without_connecting()
    {
        var (exit, output, _) = await RunAsync("--diagnostics", "--adapter-id", "0b5c3d1e-8f7a-4d2b-9c61-2f4e5a6b7c8d");

        Assert.Equal(0, exit);
        Assert.Contains("Adapter:        0b5c3d1e-8f7a-4d2b-9c61-2f4e5a6b7c8d", output);
        Assert.Contains("TCP endpoint:   127.0.0.1:15471", output);
        Assert.Contains("Control policy: CooperativeTransient, idle release 1000 ms", output);
        // Diagnostics must print the configuration without attempting a connection.
        Assert.DoesNotContain("Connecting...", output);
    }

    /// <summary>The running adapter's ECoS side, registered as ECoSProgram registers it (the gRPC worker left out).</summary>
    private sealed class RunningAdapter : IAsyncDisposable
    {
        private readonly IHost host;
        /// <summary>
        /// Unbounded, so TryWrite in the runtime's callback neither fails nor blocks; messages wait
        /// here until a NextAsync call reads them.
        /// </summary>
        private readonly Channel<AdapterMessage> messages = Channel.CreateUnbounded<AdapterMessage>();

        public RunningAdapter(int port)
        {
            // The port is passed as a command-line style key=value argument, which the host's
            // configuration exposes as ECoS:Port for the section binding below.
            var builder = Host.CreateApplicationBuilder([$"ECoS:Port={port}"]);
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton(TimeProvider.System);
            builder.Services.AddOptions<ECoSOptions>().Configure(options => builder.Configuration.GetSection("ECoS").Bind(options));
            builder.Services.AddSingleton<ECoSDiagnostics>();
            builder.Services.AddSingleton(provider =>
                new ECoSProtocolMonitor(provider.GetRequiredService<IOptions<ECoSOptions>>().Value.ProtocolMonitorCapacity));
            builder.Services.AddSingleton<ECoSConnectionService>();
            builder.Services.AddSingleton<ECoSAdapterRuntime>();
            // Registered through the singleton factory, so the host starts the same
            // ECoSConnectionService instance that other resolvers get instead of creating a second
            // one.
            builder.Services.AddHostedService(provider => provider.GetRequiredService<ECoSConnectionService>());
            host = builder.Build();
            Runtime = host.Services.GetRequiredService<ECoSAdapterRuntime>();
            // The callback is attached before the host starts, so the hardware-availability
            // message that StartAsync waits for can reach the channel.
            Runtime.Connected(message => messages.Writer.TryWrite(message));
        }

        public ECoSAdapterRuntime Runtime { get; }

        public async Task StartAsync()
        {
            await host.StartAsync();
            // StartAsync returns only after the runtime reports the station available, so tests
            // send commands only after that point.
            await NextAsync(message => message.HardwareConnectionChanged is { Available: true });
        }

        /// <summary>
        /// Messages that do not match are read and dropped, so a later call cannot see them; tests
        /// must wait for replies in the order they arrive. When the timeout token fires, ReadAsync
        /// throws and the test fails.
        /// </summary>
        public async Task<AdapterMessage> NextAsync(Func<AdapterMessage, bool> match)
        {
            using var timeout = new CancellationTokenSource(Wait);
            while (true)
            {
                var message = await messages.Reader.ReadAsync(timeout.Token);
                if (match(message)) return message;
            }
        }

        public async ValueTask DisposeAsync()
        {
            // The host's services are stopped before the host is disposed.
            await host.StopAsync();
            host.Dispose();
        }
    }

    private static readonly string LocomotiveId = "3f0e8a52-6b1d-4c7e-9a0f-1d2c3b4a5e6f";

    private static async Task BindAsync(RunningAdapter adapter)
    {
        // A RequestFullState command carries the locomotive definitions. ExternalReference 1000 is
        // the station object that the later wire commands name, as in set(1000, speed[64]).
        var sync = new LocomotiveCommand { CommandId = "sync", ContextId = "ctx", Kind = LocomotiveCommandKind.RequestFullState };
        sync.Locomotives.Add(new LocomotiveDefinition
        {
            LocomotiveId = LocomotiveId, DecoderProtocol = "dcc", DigitalAddress = 3, ExternalReference = "1000", FunctionNumbers = { 0, 1, 2 }
        });
        adapter.Runtime.Handle(sync);
        // Waiting for the snapshot makes sure the locomotive is known before any command refers to
        // it by LocomotiveId.
        var snapshot = (await adapter.NextAsync(message => message.FullStateSnapshot is not null)).FullStateSnapshot;
        Assert.Equal(LocomotiveId, Assert.Single(snapshot.Locomotives).LocomotiveId);
    }

    [Theory]
    [InlineData(LocomotiveCommandKind.SetLocomotiveSpeed, "set(1000, speed[64])")]
    [InlineData(LocomotiveCommandKind.SetLocomotiveDirection, "set(1000, dir[1])")]
    [InlineData(LocomotiveCommandKind.SetLocomotiveFunction, "set(1000, func[1,1])")]
    [InlineData(LocomotiveCommandKind.EmergencyStopLocomotive, "set(1000, stop)")]
    public async Task Locomotive_command_reaches_the_station_and_is_observed_back(LocomotiveCommandKind kind, string wire)
    {
        await using var station = ECoSStationStub.Start(0);
        await using var adapter = new RunningAdapter(station.Port);
        await adapter.StartAsync();
        await BindAsync(adapter);

        // One command fills every field, and each row expects only its own kind's effect, with the
        // other state fields left at their defaults.
        adapter.Runtime.Handle(new LocomotiveCommand
        {
            CommandId = "c1", ContextId = "ctx", Sequence = 1, LocomotiveId = LocomotiveId, Kind = kind,
            NormalizedSpeed = 0.5, Direction = LocomotiveDirection.Reverse, FunctionNumber = 1, FunctionOn = true
        });
        var observed = (await adapter.NextAsync(message => message.LocomotiveStateChanged?.CommandId == "c1")).LocomotiveStateChanged;

        // Besides the set command, the adapter must also have requested control of object 1000 at
        // the station.
        Assert.Contains("request(1000, control)", station.Received);
        Assert.Contains(wire, station.Received);
        // NormalizedSpeed 0.5 goes out as speed[64]. The observed speed is 64/127, about 0.503937,
        // so the six-place check shows the value came back from the station rather than being
        // echoed from the command's 0.5.
        Assert.Equal(kind == LocomotiveCommandKind.SetLocomotiveSpeed ? 64 / 127.0 : 0, observed.Speed, 6);
        Assert.Equal(kind == LocomotiveCommandKind.SetLocomotiveDirection ? LocomotiveDirection.Reverse : LocomotiveDirection.Forward, observed.Direction);
        Assert.Equal(kind == LocomotiveCommandKind.SetLocomotiveFunction, observed.Functions[1]);
        Assert.Equal(kind == LocomotiveCommandKind.EmergencyStopLocomotive, observed.EmergencyStopped);
    }

    [Fact]
    public async Task Locomotive_controlled_by_another_client_fails_with_a_control_conflict()
    {
        await using var station = ECoSStationStub.Start(0);
        await using var adapter = new RunningAdapter(station.Port);
        await adapter.StartAsync();
        await BindAsync(adapter);
        // A second TCP client, built from the protocol library, takes control of object 1000
        // before the adapter's command, so the adapter meets a locomotive already held by another
        // client.
        await using var other = new TcpECoSTransport("127.0.0.1", station.Port, Wait);
        await other.ConnectAsync(CancellationToken.None);
        await using var dispatcher = new ECoSCommandDispatcher(other, ECoSDispatcherOptions.Default, new(), new(), TimeProvider.System);
        dispatcher.Start();
        await new ECoSProtocolClient(dispatcher).RequestControlAsync(1000, false, CancellationToken.None);

        adapter.Runtime.Handle(new LocomotiveCommand
        {
            CommandId = "c2", ContextId = "ctx", Sequence = 1, LocomotiveId = LocomotiveId,
            Kind = LocomotiveCommandKind.SetLocomotiveSpeed, NormalizedSpeed = 1
        });
        var failed = (await adapter.NextAsync(message => message.LocomotiveCommandFailed is not null)).LocomotiveCommandFailed;

        // The failure must carry the control-conflict reason, and the speed write must never reach
        // the station; NormalizedSpeed 1 would have gone out as speed[127].
        Assert.Equal(("c2", "control-conflict"), (failed.CommandId, failed.Reason));
        Assert.DoesNotContain("set(1000, speed[127])", station.Received);
    }

    [Fact]
    public async Task Failed_locomotive_command_still_releases_its_transient_control()
    {
        await using var station = ECoSStationStub.Start(0);
        await using var adapter = new RunningAdapter(station.Port);
        await adapter.StartAsync();
        await BindAsync(adapter);

        // Function 20 lies outside the bound definition's FunctionNumbers 0 to 2, and this command
        // is expected to fail.
        adapter.Runtime.Handle(new LocomotiveCommand
        {
            CommandId = "c3", ContextId = "ctx", Sequence = 1, LocomotiveId = LocomotiveId,
            Kind = LocomotiveCommandKind.SetLocomotiveFunction, FunctionNumber = 20, FunctionOn = true
        });
        await adapter.NextAsync(message => message.LocomotiveCommandFailed?.CommandId == "c3");
        // The release can arrive after the failure message, so the stub's log is polled every 50
        // ms for up to Wait instead of being checked once.
        var deadline = DateTime.UtcNow + Wait;
        while (!station.Received.Contains("release(1000, control)") && DateTime.UtcNow < deadline)
            await Task.Delay(50);

        Assert.Contains("release(1000, control)", station.Received);
    }

    [Fact]
    public async Task Emergency_stop_all_switches_the_station_off_and_reports_it_in_the_system_context()
    {
        await using var station = ECoSStationStub.Start(0);
        await using var adapter = new RunningAdapter(station.Port);
        await adapter.StartAsync();
        // The system state is requested and its reply consumed first, so the later wait, which
        // matches only CommandId "stop", sees the stop's own report.
        adapter.Runtime.Handle(new DigitalSystemCommand { CommandId = "state", ContextId = "system", Kind = DigitalSystemCommandKind.RequestDigitalSystemState });
        await adapter.NextAsync(message => message.DigitalSystemStateChanged?.CommandId == "state");

        // EmergencyStopAll names no locomotive, so no binding is needed. It goes to the station as
        // set(1, stop), and its report arrives in the "system" context, not the command's "ctx".
        adapter.Runtime.Handle(new LocomotiveCommand { CommandId = "stop", ContextId = "ctx", Sequence = 1, Kind = LocomotiveCommandKind.EmergencyStopAll });
        var observed = (await adapter.NextAsync(message => message.DigitalSystemStateChanged?.CommandId == "stop")).DigitalSystemStateChanged;

        Assert.Contains("set(1, stop)", station.Received);
        Assert.Equal((DigitalSystemState.DigitalSystemTrackPowerOff, "system"), (observed.State, observed.ContextId));
    }

    [Fact]
    public async Task Roster_is_read_from_the_station_as_rolling_stock()
    {
        await using var station = ECoSStationStub.Start(0);
        await using var adapter = new RunningAdapter(station.Port);

        // The host is never started here: the operation carries its own target host and port, and
        // the test only waits for its result.
        adapter.Runtime.Handle(new AdapterOperationRequest
        {
            OperationId = "6a1f3c2e-0d4b-4e8a-b7c9-5f6e7d8c9b0a", Kind = AdapterOperationKind.ReadRollingStock,
            TargetHost = "127.0.0.1", TargetPort = station.Port
        });
        var result = (await adapter.NextAsync(message => message.AdapterOperationResult is not null)).AdapterOperationResult;

        Assert.True(result.Success, result.Error);
        // Entries 1000 and 1001 come from the stub's roster, in this order. The second entry
        // checks that a motorola locomotive comes through with 14 speed steps and type steam.
        Assert.Equal(["1000", "1001"], result.RollingStock.Select(entry => entry.ExternalReference));
        var diesel = result.RollingStock[0];
        Assert.Equal(("BR 218", 3, "dcc", 28, true, "diesel"),
            (diesel.Name, diesel.Address, diesel.Protocol, diesel.SpeedSteps, diesel.Favorite, diesel.LocomotiveType));
        Assert.Equal(["0 Light light False", "1 Horn horn True", "2 Sound sound False"],
            diesel.Functions.Select(function => $"{function.FunctionNumber} {function.Name} {function.IconKey} {function.Momentary}"));
        Assert.Equal(("motorola", 14, "steam"), (result.RollingStock[1].Protocol, result.RollingStock[1].SpeedSteps, result.RollingStock[1].LocomotiveType));
    }
}
