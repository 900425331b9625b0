/*
 * Acts as a Z21 LAN app against the gateway over loopback UDP. Before each test, xUnit's
 * IAsyncLifetime calls InitializeAsync. It builds a host with Z21GatewayProgram.CreateHost on an
 * OS-chosen port and wires Z21GatewayRuntime's outgoing AdapterMessages into toServer. It seeds
 * one DCC locomotive at address 3 and then starts Z21LanServer. Tests send packets built with
 * Z21Commands and read two things: ExternalLocomotiveCommand messages the runtime hands to the
 * server side, and Z21 datagrams the gateway sends back to the client. DisposeAsync tears this
 * down after each test.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Protocol.Z21;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelroVik.Adapter.Z21Gateway.Tests;

/// <summary>A Z21 LAN client (the test, with the Z21 library's own requests) driving the gateway over loopback UDP.</summary>
public sealed class Z21GatewayTests : IAsyncLifetime
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Receives every AdapterMessage the runtime emits. Next drains it with a bounded wait and
    /// drops the messages that do not match.
    /// </summary>
    private readonly BlockingCollection<AdapterMessage> toServer = [];
    private readonly string locomotiveId = Guid.NewGuid().ToString();
    private readonly string context = Guid.NewGuid().ToString();
    private IHost host = null!;
    private Z21LanServer server = null!;
    private Z21GatewayRuntime runtime = null!;
    private UdpClient client = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port. The port actually bound is read from
        // server.BoundPort once the socket is listening.
        host = Z21GatewayProgram.CreateHost(Z21GatewayCommandLine.Parse(["--listen-address", "127.0.0.1", "--port", "0"]));
        runtime = host.Services.GetRequiredService<Z21GatewayRuntime>();
        server = host.Services.GetRequiredService<Z21LanServer>();
        runtime.Connected(toServer.Add);
        var sync = new LocomotiveCommand { CommandId = Guid.NewGuid().ToString(), ContextId = context, Kind = LocomotiveCommandKind.RequestFullState };
        sync.Locomotives.Add(new LocomotiveDefinition { LocomotiveId = locomotiveId, DigitalAddress = 3, DecoderProtocol = "dcc", SpeedSteps = 128, FunctionNumbers = { 0, 1 } });
        // The locomotive list is handed to the runtime before the server starts, so packets that
        // name address 3 map to locomotiveId and context from the first datagram on.
        runtime.Handle(sync);
        await server.StartAsync(CancellationToken.None);
        // ExecuteAsync binds the socket on its own task; wait (bounded) until it is listening.
        Assert.True(SpinWait.SpinUntil(() => server.BoundPort != 0, Timeout));
        // Connect fixes the remote endpoint, so SendAsync needs no address and the client only
        // accepts datagrams coming from the server's port.
        client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        client.Connect(IPAddress.Loopback, server.BoundPort);
    }

    public async Task DisposeAsync()
    {
        client.Dispose();
        await server.StopAsync(CancellationToken.None);
        host.Dispose();
    }

    [Theory]
    [InlineData("--help", 0, "--listen-address")]
    [InlineData("--version", 0, ".")]
    [InlineData("--port", 2, "Missing value for --port.")]
    public async Task HelpAndVersionPrintAndExit(string argument, int exitCode, string expected)
    {
        var original = (Console.Out, Console.Error);
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetError(output);
        int code;
        try { code = await Z21GatewayProgram.Main([argument]); }
        finally { Console.SetOut(original.Out); Console.SetError(original.Error); }

        Assert.Equal(exitCode, code);
        Assert.Contains(expected, output.ToString());
    }

    [Fact]
    public async Task ADriveCommandFromAZ21AppBecomesAServerLocomotiveCommandAndItsStepComesBack()
    {
        // Subscribing to driving broadcasts and then asking for address 3 produces an info reply.
        // ReceiveAsync consumes it here so the later ReceiveAsync sees the broadcast that follows
        // the server command.
        await SendAsync(Z21Commands.SetBroadcastFlags(Z21BroadcastFlags.DrivingAndSwitching));
        await SendAsync(Z21Commands.GetLocomotiveInfo(3));
        await ReceiveAsync();
        // 63 / 126.0 is step 63 on the 126-step DCC 128 scale. The gateway turns it back into
        // exactly this normalized speed.
        await SendAsync(Z21Commands.SetLocomotiveDrive(3, 63 / 126.0, Z21SpeedStepMode.Dcc128, Z21Direction.Forward, Z21StopKind.None));

        var command = Next(message => message.ExternalLocomotiveCommand is not null).ExternalLocomotiveCommand;
        Assert.Equal((locomotiveId, context, LocomotiveCommandKind.SetLocomotiveSpeed), (command.LocomotiveId, command.ContextId, command.Kind));
        Assert.Equal(63 / 126.0, command.NormalizedSpeed); // step 63 sent

        // The test plays the server and echoes the speed as a SetLocomotiveSpeed command. The
        // gateway then broadcasts step 63 to the subscribed client.
        runtime.Handle(new LocomotiveCommand { CommandId = Guid.NewGuid().ToString(), ContextId = context, LocomotiveId = locomotiveId, Kind = LocomotiveCommandKind.SetLocomotiveSpeed, NormalizedSpeed = command.NormalizedSpeed });
        Assert.Equal(63 / 126.0, Assert.IsType<Z21LocomotiveInfo>(await ReceiveAsync()).NormalizedSpeed); // step 63 back
    }

    [Theory]
    [InlineData(Z21Direction.Reverse, 0.5, Z21StopKind.None, LocomotiveCommandKind.SetLocomotiveDirection)]
    [InlineData(Z21Direction.Forward, 0, Z21StopKind.Emergency, LocomotiveCommandKind.EmergencyStopLocomotive)]
    [InlineData(Z21Direction.Forward, 0, Z21StopKind.Normal, LocomotiveCommandKind.StopLocomotive)]
    public async Task DirectionChangesAndStopsBecomeTheirOwnCommands(Z21Direction direction, double speed, Z21StopKind stop, LocomotiveCommandKind kind)
    {
        // A reverse direction at speed 0.5 is classified as SetLocomotiveDirection; speed 0 with
        // an emergency or normal stop becomes the matching stop kind. No broadcast subscription is
        // needed, because the result goes to toServer.
        await SendAsync(Z21Commands.SetLocomotiveDrive(3, speed, Z21SpeedStepMode.Dcc128, direction, stop));

        Assert.Equal(kind, Next(message => message.ExternalLocomotiveCommand is not null).ExternalLocomotiveCommand.Kind);
    }

    [Fact]
    public async Task ServerCommandsAreBroadcastToSubscribedApps()
    {
        await SendAsync(Z21Commands.SetBroadcastFlags(Z21BroadcastFlags.DrivingAndSwitching));
        await SendAsync(Z21Commands.GetLocomotiveInfo(3));
        // Nothing has driven address 3 yet, so the info reply reports speed 0.
        Assert.Equal(0, Assert.IsType<Z21LocomotiveInfo>(await ReceiveAsync()).NormalizedSpeed);

        runtime.Handle(new LocomotiveCommand
        {
            CommandId = Guid.NewGuid().ToString(), ContextId = context, LocomotiveId = locomotiveId,
            Kind = LocomotiveCommandKind.SetLocomotiveFunction, FunctionNumber = 1, FunctionOn = true,
        });

        // A function change issued by the server reaches the subscribed app as a locomotive info
        // for address 3 with function 1 on.
        var info = Assert.IsType<Z21LocomotiveInfo>(await ReceiveAsync());
        Assert.Equal((3, true), (info.Address, info.Functions[1]));
    }

    private Task SendAsync(Z21Packet packet) => client.SendAsync(packet.Encode()).AsTask();

    private async Task<IZ21Message> ReceiveAsync()
    {
        var result = await client.ReceiveAsync().WaitAsync(Timeout);
        // Z21DatagramCodec.Decode returns the packets found in one datagram. Assert.Single
        // requires exactly one, so a datagram carrying several packets fails the test.
        return new Z21MessageDecoder().Decode(Assert.Single(Z21DatagramCodec.Decode(result.Buffer).Packets));
    }

    private AdapterMessage Next(Func<AdapterMessage, bool> match)
    {
        using var timeout = new CancellationTokenSource(Timeout);
        while (true)
        {
            var message = toServer.Take(timeout.Token);
            if (match(message)) return message;
        }
    }
}
