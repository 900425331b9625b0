// Stand-in for a Roco Z21 command station: speaks the Z21 LAN protocol over UDP on 127.0.0.1 (the real one listens
// on port 21105 of its own address). It answers what the PelroVik Z21 adapter sends, with the replies and broadcasts
// a Z21 makes, built with PelroVik.Protocol.Z21's codec and Z21ServerMessages: serial number, hardware info, lock code,
// firmware, broadcast flags, system state, locomotive info after drive/function/stop commands, turnout info after a
// set-turnout command, track power on/off and emergency stop.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using PelroVik.Protocol.Z21;

namespace PelroVik.Stubs.Z21;

/// <summary>
/// A background loop started by the constructor receives datagrams, records each decoded packet,
/// and hands it to Handle, which updates the station's shared state and returns (endpoint, reply)
/// pairs for the loop to send. Replies go to the sender, and broadcasts go to every known client
/// whose stored broadcast flags ask for them. Clients are keyed by their endpoint text.
/// </summary>
public sealed class Z21StationStub : IAsyncDisposable
{
    private sealed class Client(IPEndPoint endPoint)
    {
        public IPEndPoint EndPoint { get; } = endPoint;
        public Z21BroadcastFlags Flags { get; set; }
        public HashSet<int> Locomotives { get; } = [];
    }

    private sealed class Locomotive
    {
        public Z21DecoderMode DecoderMode { get; set; } = Z21DecoderMode.Dcc;
        public Z21SpeedStepMode SpeedSteps { get; set; } = Z21SpeedStepMode.Dcc128;
        public Z21Direction Direction { get; set; } = Z21Direction.Forward;
        public double Speed { get; set; }
        public Z21StopKind Stop { get; set; }
        public Dictionary<int, bool> Functions { get; } = [];
    }

    public static readonly Z21FirmwareVersion Firmware = new(1, 43);
    public const uint SerialNumber = 123456;

    private readonly Socket socket;
    private readonly CancellationTokenSource stopping = new();
    private readonly Dictionary<string, Client> clients = [];
    private readonly Dictionary<int, Locomotive> locomotives = [];
    private readonly Dictionary<int, Z21TurnoutPosition> turnouts = [];
    private readonly List<Z21Packet> received = [];
    private readonly Task loop;
    private Z21CentralState central = Z21CentralState.None;

    private Z21StationStub(int port)
    {
        socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
        loop = ReceiveLoopAsync(stopping.Token);
    }

    /// <summary>Starts listening on 127.0.0.1; port 0 takes any free port.</summary>
    public static Z21StationStub Start(int port = 0) => new(port);

    public int Port => ((IPEndPoint)socket.LocalEndPoint!).Port;

    /// <summary>Every valid packet received so far, in arrival order.</summary>
    public IReadOnlyList<Z21Packet> ReceivedPackets { get { lock (received) return [.. received]; } }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[1472];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!cancellationToken.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try { result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, cancellationToken); }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            var remote = (IPEndPoint)result.RemoteEndPoint;
            foreach (var packet in Z21DatagramCodec.Decode(buffer.AsSpan(0, result.ReceivedBytes)).Packets)
            {
                lock (received) received.Add(packet);
                foreach (var (target, reply) in Handle(remote, packet))
                {
                    try { await socket.SendToAsync(reply.Encode(), SocketFlags.None, target, cancellationToken); }
                    catch (SocketException) { }
                }
            }
        }
    }

    private List<(IPEndPoint Target, Z21Packet Reply)> Handle(IPEndPoint remote, Z21Packet packet)
    {
        var key = remote.ToString();
        // A client stays registered until it sends a logoff, however long it is silent. A real Z21
        // also drops a client after about a minute without traffic.
        if (!clients.TryGetValue(key, out var client)) clients[key] = client = new Client(remote);
        var data = packet.Payload.Span;
        var replies = new List<(IPEndPoint, Z21Packet)>();
        void Reply(Z21Packet reply) => replies.Add((remote, reply));
        void Broadcast(Z21Packet reply, Func<Client, bool> wants)
        {
            foreach (var other in clients.Values.Where(wants)) replies.Add((other.EndPoint, reply));
        }

        switch (packet.Header)
        {
            case Z21Headers.SerialNumber: Reply(Z21ServerMessages.SerialNumber(SerialNumber)); break;
            case Z21Headers.HardwareInfo: Reply(Z21ServerMessages.HardwareInfo(Z21HardwareType.Z21New, Firmware)); break;
            // The stub always reports the unlocked code, whereas a real Z21 start unit can report
            // a locked one.
            case Z21Headers.Code: Reply(Z21ServerMessages.Code(Z21LockCode.Unlocked)); break;
            case Z21Headers.Logoff: clients.Remove(key); break;
            case Z21Headers.SetBroadcastFlags when data.Length == 4:
                client.Flags = (Z21BroadcastFlags)BinaryPrimitives.ReadUInt32LittleEndian(data); break;
            case Z21Headers.GetBroadcastFlags: Reply(Z21ServerMessages.BroadcastFlags(client.Flags)); break;
            case Z21Headers.SystemStateGetData: Reply(SystemState()); break;
            case Z21Headers.SetLocoMode when data.Length == 3:
                Loco((data[0] << 8) | data[1]).DecoderMode = (Z21DecoderMode)data[2]; break;
            case Z21Headers.XBus:
                Z21XBusMessage message;
                try { message = Z21XBusMessage.Decode(data); }
                catch (Z21ProtocolException) { break; }
                HandleXBus(client, message, Reply, Broadcast);
                break;
        }
        return replies;
    }

    private void HandleXBus(Client client, Z21XBusMessage message, Action<Z21Packet> reply, Action<Z21Packet, Func<Client, bool>> broadcast)
    {
        var data = message.Data.Span;
        bool Driving(Client value) => value.Flags.HasFlag(Z21BroadcastFlags.DrivingAndSwitching);
        switch (message.XHeader)
        {
            case 0xF1 when data.Length == 1 && data[0] == 0x0A:
                reply(Z21ServerMessages.FirmwareVersion(Firmware)); break;
            case 0x21 when data.Length == 1 && data[0] is 0x80 or 0x81:
                central = data[0] == 0x81 ? Z21CentralState.None : Z21CentralState.TrackVoltageOff;
                broadcast(Z21ServerMessages.TrackPower(data[0] == 0x81), value => value == client || Driving(value)); break;
            case 0x80 when data.Length == 0:
                central = Z21CentralState.EmergencyStop;
                broadcast(Z21ServerMessages.EmergencyStop(), value => value == client || Driving(value)); break;
            case 0xE3 when data.Length == 3 && data[0] == 0xF0:
            {
                var address = Z21Commands.DecodeLocomotiveAddress(data[1], data[2]);
                client.Locomotives.Add(address);
                reply(Info(address)); break;
            }
            case 0xE4 when data.Length == 4 && (data[0] & 0xF0) == 0x10:
            {
                var address = Z21Commands.DecodeLocomotiveAddress(data[1], data[2]);
                var loco = Loco(address);
                loco.SpeedSteps = (data[0] & 0x0F, loco.DecoderMode) switch
                {
                    (0, Z21DecoderMode.Motorola) => Z21SpeedStepMode.Motorola14,
                    (3, Z21DecoderMode.Motorola) => Z21SpeedStepMode.Motorola28,
                    (0, _) => Z21SpeedStepMode.Dcc14,
                    (2, _) => Z21SpeedStepMode.Dcc28,
                    _ => Z21SpeedStepMode.Dcc128,
                };
                var speed = Z21SpeedCodec.Decode(data[3], loco.SpeedSteps);
                loco.Direction = speed.Direction;
                loco.Stop = speed.StopKind;
                // The inverse of Z21SpeedCodec.Encode, so that the reported step is the commanded one.
                loco.Speed = speed.Normalized;
                LocomotiveChanged(client, address, broadcast); break;
            }
            case 0xE4 when data.Length == 4 && data[0] == 0xF8:
            {
                var address = Z21Commands.DecodeLocomotiveAddress(data[1], data[2]);
                var functions = Loco(address).Functions;
                var function = data[3] & 0x3F;
                functions[function] = (data[3] >> 6) switch { 0 => false, 1 => true, _ => !functions.GetValueOrDefault(function) };
                LocomotiveChanged(client, address, broadcast); break;
            }
            case 0x92 when data.Length == 2:
            {
                var address = Z21Commands.DecodeLocomotiveAddress(data[0], data[1]);
                var loco = Loco(address);
                (loco.Speed, loco.Stop) = (0, Z21StopKind.Emergency);
                LocomotiveChanged(client, address, broadcast); break;
            }
            case 0x53 when data.Length == 3:
            {
                var functionAddress = (data[0] << 8) | data[1];
                if ((data[2] & 0x08) != 0)
                    turnouts[functionAddress] = (data[2] & 0x01) != 0 ? Z21TurnoutPosition.Output2 : Z21TurnoutPosition.Output1;
                broadcast(Z21ServerMessages.TurnoutInfo(functionAddress, turnouts.GetValueOrDefault(functionAddress)),
                    value => value == client || Driving(value)); break;
            }
            case 0x43 when data.Length == 2:
            {
                var functionAddress = (data[0] << 8) | data[1];
                reply(Z21ServerMessages.TurnoutInfo(functionAddress, turnouts.GetValueOrDefault(functionAddress))); break;
            }
            default: reply(Z21ServerMessages.UnknownCommand()); break;
        }
    }

    private void LocomotiveChanged(Client sender, int address, Action<Z21Packet, Func<Client, bool>> broadcast)
        => broadcast(Info(address), value => value == sender ||
            (value.Flags.HasFlag(Z21BroadcastFlags.DrivingAndSwitching) && value.Locomotives.Contains(address)) ||
            value.Flags.HasFlag(Z21BroadcastFlags.AllLocomotiveChanges));

    private Locomotive Loco(int address)
    {
        if (!locomotives.TryGetValue(address, out var loco)) locomotives[address] = loco = new Locomotive();
        return loco;
    }

    private Z21Packet Info(int address)
    {
        var loco = Loco(address);
        return Z21ServerMessages.LocomotiveInfo(address, loco.SpeedSteps, loco.Direction, loco.Speed, loco.Stop, loco.Functions);
    }

    /// <summary>
    /// Main current, temperature and supply voltage are fixed numbers here, where a real Z21
    /// reports measured values. Only the track voltage follows the stored central state, dropping
    /// to 0 after track power off.
    /// </summary>
    private Z21Packet SystemState() => Z21ServerMessages.SystemState(central,
        Z21DeviceCapabilities.Dcc | Z21DeviceCapabilities.Motorola | Z21DeviceCapabilities.RailCom |
        Z21DeviceCapabilities.LocomotiveCommands | Z21DeviceCapabilities.AccessoryCommands | Z21DeviceCapabilities.DetectorCommands,
        mainCurrent: 120, temperature: 30, supplyVoltage: 18000, trackVoltage: central.HasFlag(Z21CentralState.TrackVoltageOff) ? (ushort)0 : (ushort)16000);

    public async ValueTask DisposeAsync()
    {
        await stopping.CancelAsync();
        socket.Dispose();
        try { await loop; } catch (OperationCanceledException) { }
        stopping.Dispose();
    }
}
