// Stand-in for an ESU ECoS command station on its PC interface: the line-based text protocol over TCP (the
// station's port 15471 by default, 0 = any free port), on 127.0.0.1. It answers get/set/queryObjects/request/release
// on the base object 1, the locomotive (10), accessory (11) and feedback (26) managers, locomotives (1000+),
// accessories (20000+) and feedback modules (100+) with REPLY blocks, keeps their state (track power, speed,
// direction, functions, switch positions, each connection's views and control claims) and sends an EVENT block to
// every connection viewing an object that changed. Objects it lacks (e.g. the device manager 20) answer error 15.
// Commands are parsed and options encoded with PelroVik.Protocol.ECoS.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PelroVik.Protocol.ECoS;

namespace PelroVik.Stubs.ECoS;

public sealed class ECoSStationStub : IAsyncDisposable
{
    /// <summary>
    /// The protocol, application and hardware versions are fixed strings here, while a real ECoS
    /// reports the firmware and hardware it actually has.
    /// </summary>
    private const string ProtocolVersion = "0.5", ApplicationVersion = "4.2.13", HardwareVersion = "2.1";

    private sealed record Function(int Icon, bool Momentary)
    {
        public bool On { get; set; }
    }

    private sealed class Locomotive(ushort id, string name, int address, string protocol, string type, bool favorite)
    {
        public ushort Id { get; } = id;
        public string Name { get; } = name;
        public int Address { get; } = address;
        public string Protocol { get; } = protocol;
        public string Type { get; } = type;
        public bool Favorite { get; } = favorite;
        public int Speed { get; set; }
        public bool Reverse { get; set; }
        public SortedDictionary<int, Function> Functions { get; } = [];
        public Connection? Controller { get; set; }

        public int SpeedStep => Speed <= ECoSSpeedCodec.EmergencyStopValue ? 0
            : (int)Math.Round(Speed * ECoSDecoderProtocolCodec.Decode(Protocol).SpeedSteps / (double)ECoSSpeedCodec.Maximum);
    }

    private sealed class Accessory(ushort id, string name, int address, string protocol)
    {
        public ushort Id { get; } = id;
        public string Name { get; } = name;
        public int Address { get; } = address;
        public string Protocol { get; } = protocol;
        public int State { get; set; }

        /// <summary>A two-aspect decoder: state 0 is the green output of its address, state 1 the red one.</summary>
        public string[] Ports => [$"{Address}g", $"{Address}r"];
    }

    private sealed class Module(ushort id, int ports)
    {
        public ushort Id { get; } = id;
        public int Ports { get; } = ports;
        public ulong State { get; set; }
    }

    private sealed class Connection(TcpClient client)
    {
        public TcpClient Client { get; } = client;
        public NetworkStream Stream { get; } = client.GetStream();
        public SemaphoreSlim Writing { get; } = new(1, 1);
        public HashSet<ushort> Views { get; } = [];
    }

    private sealed class CommandError(int code, string text) : Exception(text)
    {
        public int Code { get; } = code;
    }

    private readonly TcpListener listener;
    private readonly CancellationTokenSource stopping = new();
    private readonly object gate = new();
    private readonly List<Connection> connections = [];
    private readonly List<string> received = [];
    private readonly SortedDictionary<ushort, Locomotive> locomotives = [];
    private readonly SortedDictionary<ushort, Accessory> accessories = [];
    private readonly SortedDictionary<ushort, Module> modules = [];
    private readonly Task serving;
    private bool powerOn = true;

    /// <summary>
    /// The object set is fixed at two locomotives, one accessory and one feedback module, created
    /// here; a real ECoS holds whatever objects are configured on it.
    /// </summary>
    private ECoSStationStub(int port)
    {
        var diesel = new Locomotive(1000, "BR 218", 3, "DCC28", "LOCO_TYPE_DIESEL", true);
        diesel.Functions[0] = new(3, false);
        diesel.Functions[1] = new(37, true);
        diesel.Functions[2] = new(7, false);
        var steam = new Locomotive(1001, "BR 24", 24, "MM14", "LOCO_TYPE_STEAM", false);
        steam.Functions[0] = new(3, false);
        locomotives[diesel.Id] = diesel;
        locomotives[steam.Id] = steam;
        accessories[20000] = new(20000, "W1", 5, "DCC");
        // This module keeps its state for good: no command changes it and no event is ever sent
        // for it, whereas a real feedback module's state follows its sensors on the track.
        modules[100] = new(100, 16) { State = 0b101 };
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        serving = AcceptAsync(stopping.Token);
    }

    /// <summary>Starts listening on 127.0.0.1 at the given port (0 = any free port).</summary>
    public static ECoSStationStub Start(int port = 15471) => new(port);

    /// <summary>The TCP port the stand-in listens on.</summary>
    public int Port { get; }

    /// <summary>Every command line received so far, as sent.</summary>
    public IReadOnlyList<string> Received { get { lock (gate) return [.. received]; } }

    private async Task AcceptAsync(CancellationToken cancellationToken)
    {
        List<Task> sessions = [];
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(cancellationToken);
                sessions.Add(ServeAsync(new Connection(client), cancellationToken));
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException) { }
        await Task.WhenAll(sessions);
    }

    private async Task ServeAsync(Connection connection, CancellationToken cancellationToken)
    {
        lock (gate) connections.Add(connection);
        try
        {
            using var reader = new StreamReader(connection.Stream, new UTF8Encoding(false));
            while (await reader.ReadLineAsync(cancellationToken) is { } line)
            {
                if (line.Trim().Length == 0) continue;
                lock (gate) received.Add(line.Trim());
                if (Parse(line.Trim()) is not { } command) continue;
                await HandleAsync(connection, command);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException) { }
        finally
        {
            lock (gate)
            {
                connections.Remove(connection);
                foreach (var locomotive in locomotives.Values.Where(value => value.Controller == connection))
                    locomotive.Controller = null;
            }
            connection.Client.Dispose();
        }
    }

    // The REPLY header echoes the command, so the library's frame parser reads a command line wrapped as a reply.
    private static ECoSCommand? Parse(string line)
    {
        try
        {
            return new ECoSProtocolParser().Feed(Encoding.UTF8.GetBytes($"<REPLY {line}>\n<END 0 (OK)>\n"))
                .OfType<ECoSReply>().SingleOrDefault()?.Command;
        }
        catch (Exception exception) when (exception is ECoSProtocolException or ArgumentException)
        {
            return null;
        }
    }

    private async Task HandleAsync(Connection connection, ECoSCommand command)
    {
        List<(ushort Id, ECoSOption[] Options)> lines = [];
        List<(ushort Id, ECoSOption[] Options)> changes = [];
        (int Code, string Text) end = (0, "OK");
        List<(Connection Target, string Text)> events = [];
        lock (gate)
        {
            try
            {
                Execute(connection, command, lines, changes);
            }
            catch (CommandError error)
            {
                lines.Clear();
                changes.Clear();
                end = (error.Code, error.Message);
            }
            foreach (var (id, options) in changes)
            {
                var text = $"<EVENT {id}>\n{Line(id, options)}<END 0 (OK)>\n";
                events.AddRange(connections.Where(value => value.Views.Contains(id)).Select(value => (value, text)));
            }
        }
        var reply = new StringBuilder($"<REPLY {command.Serialize()}>\n");
        foreach (var (id, options) in lines) reply.Append(Line(id, options));
        reply.Append(CultureInfo.InvariantCulture, $"<END {end.Code} ({end.Text})>\n");
        await WriteAsync(connection, reply.ToString());
        foreach (var (target, text) in events) await WriteAsync(target, text);
    }

    private static string Line(ushort id, IEnumerable<ECoSOption> options)
        => $"{id} {string.Join(' ', options.Select(option => option.Encode()))}\n";

    private static async Task WriteAsync(Connection connection, string text)
    {
        await connection.Writing.WaitAsync();
        try { await connection.Stream.WriteAsync(Encoding.UTF8.GetBytes(text)); }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException) { }
        finally { connection.Writing.Release(); }
    }

    private void Execute(Connection connection, ECoSCommand command, List<(ushort, ECoSOption[])> lines, List<(ushort, ECoSOption[])> changes)
    {
        var id = command.ObjectId;
        if (!Exists(id)) throw new CommandError(15, "NERROR_UNKNOWNID");
        switch (command.Name)
        {
            case "get":
                foreach (var option in command.Options)
                {
                    if (id == ECoSObjectIds.System && option.Name == "info")
                        lines.AddRange([(id, [new("ECoS2")]), (id, [ECoSOption.Scalar("ProtocolVersion", ProtocolVersion)]),
                            (id, [ECoSOption.Scalar("ApplicationVersion", ApplicationVersion)]),
                            (id, [ECoSOption.Scalar("HardwareVersion", HardwareVersion)])]);
                    else lines.Add((id, [Read(id, option)]));
                }
                break;
            case "queryObjects":
                IEnumerable<ushort> members = id switch
                {
                    ECoSObjectIds.LocomotiveManager => locomotives.Keys,
                    ECoSObjectIds.AccessoryManager => accessories.Keys,
                    ECoSObjectIds.FeedbackManager => modules.Keys,
                    _ => throw new CommandError(11, "NERROR_UNKNOWNOPTION"),
                };
                foreach (var member in members) lines.Add((member, [.. command.Options.Select(option => Read(member, option))]));
                break;
            case "set":
                Write(connection, id, command.Options, changes);
                break;
            case "request" or "release":
                var request = command.Name == "request";
                foreach (var option in command.Options)
                {
                    if (option.Name == "view")
                    {
                        if (request) connection.Views.Add(id);
                        else connection.Views.Remove(id);
                    }
                    else if (option.Name == "control" && locomotives.TryGetValue(id, out var locomotive))
                    {
                        var force = command.Options.Any(value => value.Name == "force");
                        if (request && locomotive.Controller is { } other && other != connection && !force)
                            throw new CommandError(25, "NERROR_NOCONTROL");
                        if (request) locomotive.Controller = connection;
                        else if (locomotive.Controller == connection) locomotive.Controller = null;
                    }
                    else if (option.Name != "force") throw new CommandError(11, "NERROR_UNKNOWNOPTION");
                }
                break;
            default:
                // Commands such as create and delete, which a real ECoS accepts for adding and
                // removing objects, fall through to here and answer error 10, so the stub's
                // objects can neither be added nor removed.
                throw new CommandError(10, "NERROR_UNKNOWNCMD");
        }
    }

    private bool Exists(ushort id) => id is ECoSObjectIds.System or ECoSObjectIds.LocomotiveManager
        or ECoSObjectIds.AccessoryManager or ECoSObjectIds.FeedbackManager
        || locomotives.ContainsKey(id) || accessories.ContainsKey(id) || modules.ContainsKey(id);

    private ECoSOption Read(ushort id, ECoSOption option)
    {
        int? index = option.Values.Count > 0 && int.TryParse(option.Values[0].Value, out var number) ? number : null;
        if (id == ECoSObjectIds.System)
        {
            return option.Name switch
            {
                "status" => ECoSOption.Scalar("status", powerOn ? "GO" : "STOP"),
                _ => throw new CommandError(11, "NERROR_UNKNOWNOPTION"),
            };
        }
        if (locomotives.TryGetValue(id, out var locomotive))
        {
            Function? function = index is { } i ? locomotive.Functions.GetValueOrDefault(i) : null;
            return (option.Name, index) switch
            {
                ("name", _) => ECoSOption.Text("name", locomotive.Name),
                ("addr", _) => ECoSOption.Number("addr", locomotive.Address),
                ("protocol", _) => ECoSOption.Scalar("protocol", locomotive.Protocol),
                ("profile", _) => ECoSOption.Text("profile", ""),
                ("sniffer", _) => ECoSOption.Number("sniffer", 0),
                ("favorite", _) => ECoSOption.Number("favorite", locomotive.Favorite ? 1 : 0),
                ("speedindicator", _) => ECoSOption.Number("speedindicator", 0),
                ("speed", _) => ECoSOption.Number("speed", locomotive.Speed),
                ("speedstep", _) => ECoSOption.Number("speedstep", locomotive.SpeedStep),
                ("dir", _) => ECoSOption.Number("dir", locomotive.Reverse ? 1 : 0),
                ("locodesc", _) => new("locodesc", ECoSOptionValue.Token(locomotive.Type), ECoSOptionValue.Token("IMAGE_TYPE_INT"), ECoSOptionValue.Number(0)),
                ("funcexists", { } n) => new("funcexists", ECoSOptionValue.Number(n), ECoSOptionValue.Number(function is null ? 0 : 1)),
                ("funcdesc", { } n) => function is { Momentary: true }
                    ? new("funcdesc", ECoSOptionValue.Number(n), ECoSOptionValue.Number(function.Icon), ECoSOptionValue.Token("moment"))
                    : new("funcdesc", ECoSOptionValue.Number(n), ECoSOptionValue.Number(function?.Icon ?? 0)),
                ("func", { } n) => new("func", ECoSOptionValue.Number(n), ECoSOptionValue.Number(function?.On == true ? 1 : 0)),
                _ => throw new CommandError(11, "NERROR_UNKNOWNOPTION"),
            };
        }
        if (accessories.TryGetValue(id, out var accessory))
        {
            return option.Name switch
            {
                "state" => ECoSOption.Number("state", accessory.State),
                "addr" => ECoSOption.Number("addr", accessory.Address),
                "addrext" => new("addrext", [.. accessory.Ports.Select(ECoSOptionValue.Token)]),
                "protocol" => ECoSOption.Scalar("protocol", accessory.Protocol),
                "name1" => ECoSOption.Text("name1", accessory.Name),
                "name2" or "name3" => ECoSOption.Text(option.Name, ""),
                "symbol" => ECoSOption.Number("symbol", 0),
                "mode" => ECoSOption.Scalar("mode", "SWITCH"),
                "duration" => ECoSOption.Number("duration", 250),
                _ => throw new CommandError(11, "NERROR_UNKNOWNOPTION"),
            };
        }
        if (modules.TryGetValue(id, out var module))
        {
            return option.Name switch
            {
                "ports" => ECoSOption.Number("ports", module.Ports),
                "state" => ECoSOption.Scalar("state", module.State.ToString(CultureInfo.InvariantCulture)),
                _ => throw new CommandError(11, "NERROR_UNKNOWNOPTION"),
            };
        }
        throw new CommandError(11, "NERROR_UNKNOWNOPTION");
    }

    private void Write(Connection connection, ushort id, IReadOnlyList<ECoSOption> options, List<(ushort, ECoSOption[])> changes)
    {
        if (id == ECoSObjectIds.System)
        {
            if (options.Count != 1 || options[0].Name is not ("go" or "stop")) throw new CommandError(11, "NERROR_UNKNOWNOPTION");
            var on = options[0].Name == "go";
            if (on == powerOn) return;
            powerOn = on;
            changes.Add((id, [ECoSOption.Scalar("status", on ? "GO" : "STOP")]));
            return;
        }
        if (id == ECoSObjectIds.AccessoryManager)
        {
            foreach (var option in options)
            {
                var port = option.Name == "switch" ? option.FirstOrDefault() : null;
                if (port is not { Length: >= 5 }) throw new CommandError(11, "NERROR_UNKNOWNOPTION");
                var (protocol, output) = (port[..3], port[3..]);
                foreach (var accessory in accessories.Values.Where(value =>
                    ECoSAccessoryOutputs.Protocol(value.Protocol) == ECoSAccessoryOutputs.Protocol(protocol)))
                {
                    var state = Array.FindIndex(accessory.Ports, value => value.Equals(output, StringComparison.OrdinalIgnoreCase));
                    if (state < 0 || state == accessory.State) continue;
                    accessory.State = state;
                    changes.Add((accessory.Id, [ECoSOption.Number("state", state)]));
                }
            }
            return;
        }
        if (!locomotives.TryGetValue(id, out var locomotive)) throw new CommandError(11, "NERROR_UNKNOWNOPTION");
        if (locomotive.Controller != connection) throw new CommandError(25, "NERROR_NOCONTROL");
        List<Action> apply = [];
        foreach (var option in options)
        {
            int[] values = option.Values.Select(value => int.TryParse(value.Value, out var number) ? number : -1).ToArray();
            switch (option.Name, values)
            {
                case ("speed", [var speed and >= 0 and <= ECoSSpeedCodec.Maximum]):
                    apply.Add(() => locomotive.Speed = speed);
                    break;
                case ("stop", []):
                    apply.Add(() => locomotive.Speed = ECoSSpeedCodec.EmergencyStopValue);
                    break;
                case ("dir", [var direction and (0 or 1)]):
                    apply.Add(() => locomotive.Reverse = direction == 1);
                    break;
                case ("func", [var number, var state and (0 or 1)]) when locomotive.Functions.ContainsKey(number):
                    apply.Add(() => locomotive.Functions[number].On = state == 1);
                    break;
                default:
                    throw new CommandError(11, "NERROR_UNKNOWNOPTION");
            }
        }
        var (oldSpeed, oldReverse) = (locomotive.Speed, locomotive.Reverse);
        var oldFunctions = locomotive.Functions.ToDictionary(pair => pair.Key, pair => pair.Value.On);
        foreach (var action in apply) action();
        List<ECoSOption> changed = [];
        if (locomotive.Speed != oldSpeed)
            changed.AddRange([ECoSOption.Number("speed", locomotive.Speed), ECoSOption.Number("speedstep", locomotive.SpeedStep)]);
        if (locomotive.Reverse != oldReverse) changed.Add(ECoSOption.Number("dir", locomotive.Reverse ? 1 : 0));
        foreach (var (number, function) in locomotive.Functions.Where(pair => pair.Value.On != oldFunctions[pair.Key]))
            changed.Add(new("func", ECoSOptionValue.Number(number), ECoSOptionValue.Number(function.On ? 1 : 0)));
        if (changed.Count > 0) changes.Add((id, [.. changed]));
    }

    public async ValueTask DisposeAsync()
    {
        stopping.Cancel();
        listener.Stop();
        lock (gate)
        {
            foreach (var connection in connections) connection.Client.Dispose();
        }
        await serving;
        stopping.Dispose();
    }
}
