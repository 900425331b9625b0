// Stand-in for a Märklin Central Station 3 (article 60226) on its CAN-over-UDP interface. It receives 13-byte
// CAN frames on one UDP port (the station's 15731 by default, 0 = any free port) and answers the sender the way a
// CS3 does: ping replies, its participant descriptor as STATUS_DATA, the locomotive list as a zlib CONFIG_DATA
// stream ("loks"), locomotive speed/direction/function and accessory commands echoed with the response bit,
// track power (stop/go/halt) and mfx verification. Frames are built and parsed with PelroVik.Protocol.MarklinCan.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PelroVik.Protocol.MarklinCan;

namespace PelroVik.Stubs.MarklinCs3;

public sealed class MarklinCs3Stub : IAsyncDisposable
{
    /// <summary>CAN UID of the stand-in station.</summary>
    public const uint StationUid = 0x6373_0001;

    private sealed record RosterEntry(string Name, string Type, uint LocId, int Address, uint? MfxUid);

    private sealed class LocomotiveState
    {
        public ushort Speed { get; set; }
        public MarklinLocomotiveDirection Direction { get; set; } = MarklinLocomotiveDirection.Forward;
        public Dictionary<byte, byte> Functions { get; } = [];
    }

    /// <summary>
    /// The locomotive list is fixed to these three entries and nothing here adds or removes one,
    /// unlike a real CS3, whose list follows the locomotives stored on it.
    /// </summary>
    private static readonly RosterEntry[] Roster =
    [
        new("BR 86", "mfx", 0x4006, 6, 0x7C7C_1234),
        new("Lok 3", "dcc", 0xC003, 3, null),
        new("BR 24", "mm2_prg", 0x0018, 24, null),
    ];

    private readonly Socket socket;
    private readonly CancellationTokenSource stopping = new();
    private readonly Task serving;
    private readonly ushort hash = MarklinCanHash.FromUid(StationUid);
    private readonly object gate = new();
    private readonly Dictionary<uint, LocomotiveState> locomotives = [];
    private readonly ConcurrentQueue<MarklinCanMessage> received = new();
    private MarklinSystemSubcommand systemState = MarklinSystemSubcommand.Stop;

    private MarklinCs3Stub(int port, string bind)
    {
        socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Parse(bind), port));
        Port = ((IPEndPoint)socket.LocalEndPoint!).Port;
        serving = ServeAsync(stopping.Token);
    }

    /// <summary>The UDP port the stand-in listens on.</summary>
    public int Port { get; }

    /// <summary>Every request received, decoded, in arrival order.</summary>
    public IReadOnlyList<MarklinCanMessage> Received => [.. received];

    /// <summary>Last track-power state set by a system command (Stop, Go or Halt).</summary>
    public MarklinSystemSubcommand SystemState { get { lock (gate) return systemState; } }

    /// <summary>Starts listening on <paramref name="bind"/>:<paramref name="port"/>.</summary>
    public static MarklinCs3Stub Start(int port = 0, string bind = "127.0.0.1") => new(port, bind);

    private async Task ServeAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[1500];
        while (!cancellationToken.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try { result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), cancellationToken); }
            catch (Exception) when (cancellationToken.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            MarklinCanMessage message;
            try { message = MarklinCanMessageRegistry.Decode(MarklinCanFrame.DecodeNetworkDatagram(buffer.AsSpan(0, result.ReceivedBytes))); }
            catch (MarklinCanProtocolException) { continue; }
            if (message.Response) continue;
            received.Enqueue(message);
            List<MarklinCanFrame> answers;
            lock (gate) answers = [.. Answer(message)];
            try
            {
                foreach (var answer in answers)
                    await socket.SendToAsync(answer.EncodeNetworkDatagram(), SocketFlags.None, result.RemoteEndPoint, cancellationToken);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested) { return; }
            catch (SocketException) { }
        }
    }

    private IEnumerable<MarklinCanFrame> Answer(MarklinCanMessage message)
    {
        switch (message)
        {
            case MarklinPingMessage { DeviceUid: null }:
                yield return Reply(new MarklinPingMessage(StationUid, 0x0204, 0xFFFF));
                break;
            case MarklinStatusDataMessage { StatusData.Length: 5, DeviceUid: StationUid, Index: 0 }:
                var packets = Descriptor().Chunk(8).ToArray();
                for (var sequence = 0; sequence < packets.Length; sequence++)
                    yield return new MarklinStatusDataMessage(packets[sequence]).ToFrame(MarklinCanHash.EncodeSequence(sequence), true);
                var completion = new byte[6];
                MarklinCanBinary.WriteUInt32(completion, StationUid);
                completion[5] = (byte)packets.Length;
                yield return Reply(new MarklinStatusDataMessage(completion));
                break;
            // Only the "loks" file is served; a request for any other configuration file gets no
            // answer, whereas a real CS3 also serves its other configuration files.
            case MarklinConfigDataRequestMessage { Text: "loks" }:
                foreach (var part in MarklinConfigDataCodec.Encode(Encoding.UTF8.GetBytes(RosterText()), hash))
                    yield return part.ToFrame();
                break;
            case MarklinSystemMessage { Subcommand: MarklinSystemSubcommand.Stop or MarklinSystemSubcommand.Go or MarklinSystemSubcommand.Halt } system:
                systemState = system.Subcommand;
                yield return Reply(system);
                break;
            case MarklinSystemMessage { Subcommand: MarklinSystemSubcommand.EmergencyStopLocomotive } system:
                State(system.TargetUid).Speed = 0;
                yield return Reply(system);
                break;
            case MarklinLocomotiveSpeedMessage speed:
                if (speed.Speed is { } value) State(speed.LocId).Speed = value;
                yield return Reply(speed with { Speed = State(speed.LocId).Speed });
                break;
            case MarklinLocomotiveDirectionMessage direction:
                if (direction.Direction is { } wanted and not MarklinLocomotiveDirection.Keep)
                {
                    var state = State(direction.LocId);
                    state.Direction = wanted == MarklinLocomotiveDirection.Toggle
                        ? state.Direction == MarklinLocomotiveDirection.Forward ? MarklinLocomotiveDirection.Reverse : MarklinLocomotiveDirection.Forward
                        : wanted;
                    state.Speed = 0;
                }
                yield return Reply(direction with { Direction = State(direction.LocId).Direction });
                break;
            case MarklinLocomotiveFunctionMessage function:
                if (function.Value is { } on) State(function.LocId).Functions[function.FunctionNumber] = on;
                yield return Reply(function with { Value = State(function.LocId).Functions.GetValueOrDefault(function.FunctionNumber) });
                break;
            // The command is only echoed back and its position is not stored, while a real CS3
            // sends it to the accessory decoder on the track.
            case MarklinAccessorySwitchMessage accessory:
                yield return Reply(accessory);
                break;
            // No decoder is asked: the SID counts as bound only when a roster entry has this mfx
            // UID and its LocId's low 14 bits equal the SID, while a real CS3 verifies with the
            // decoder on the track.
            case MarklinMfxVerifyMessage verify:
                var bound = Roster.Any(value => value.MfxUid == verify.MfxUid && (value.LocId & 0x3FFF) == verify.Sid);
                yield return Reply(verify with { Sid = bound ? verify.Sid : (ushort)0 });
                break;
        }
    }

    private MarklinCanFrame Reply(MarklinCanMessage message) => message.ToFrame(hash, true);

    private LocomotiveState State(uint locId)
    {
        if (!locomotives.TryGetValue(locId, out var state)) locomotives[locId] = state = new LocomotiveState();
        return state;
    }

    private static byte[] Descriptor()
    {
        var content = new byte[8 + 8 + 24];
        // The serial number and article number are fixed here; a real station reports its own.
        MarklinCanBinary.WriteUInt32(content.AsSpan(4), 0x0000_12AB);
        Encoding.ASCII.GetBytes("60226").CopyTo(content, 8);
        Encoding.ASCII.GetBytes("Central Station 3").CopyTo(content, 16);
        return content;
    }

    private static string RosterText()
    {
        var text = new StringBuilder("[lokomotive]\nversion\n .major=0\n .minor=3\nsession\n .id=1\n");
        foreach (var value in Roster)
        {
            text.Append($"lokomotive\n .name={value.Name}\n .uid=0x{value.LocId:x}\n .adresse=0x{value.Address:x}\n .typ={value.Type}\n");
            if (value.MfxUid is { } uid) text.Append($" .mfxuid=0x{uid:x8}\n .sid=0x{value.LocId & 0x3FFF:x}\n");
            text.Append(" .symbol=1\n .funktionen\n ..nr=0\n ..typ=1\n .funktionen\n ..nr=1\n ..typ=2\n ..dauer=-1\n");
        }
        return text.ToString();
    }

    public async ValueTask DisposeAsync()
    {
        await stopping.CancelAsync();
        socket.Dispose();
        await serving;
        stopping.Dispose();
    }
}
