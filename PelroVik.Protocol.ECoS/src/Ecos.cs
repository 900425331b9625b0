/*
 * Wraps a command dispatcher with typed operations for a command station. Each public method
 * builds one ECoSCommand (get, set, request, release or object query), tags most of them with a
 * priority, and sends it through the shared dispatcher. Read methods then turn the reply's data
 * lines into record objects. Discovery methods first query a manager object for its child object
 * ids, then send per-object get commands one after another, awaiting each before the next, and can
 * optionally request a view on each object. The client holds no state beyond the dispatcher and
 * the function scan limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace PelroVik.Protocol.ECoS;
public sealed class ECoSProtocolClient
{
    private readonly ECoSCommandDispatcher _dispatcher;
    /// <summary>
    /// Inclusive upper bound of the function numbers probed by GetFunctionsAsync. With the default
    /// of 127, numbers 0 through 127 are scanned in thirteen requests.
    /// </summary>
    private readonly int _functionDiscoveryMaximum;

    public ECoSProtocolClient(ECoSCommandDispatcher dispatcher, int functionDiscoveryMaximum = 127)
    { _dispatcher = dispatcher; _functionDiscoveryMaximum = functionDiscoveryMaximum; }

    /// <summary>
    /// Both events forward add and remove straight to the dispatcher. A handler attached here
    /// therefore lives on the dispatcher, and the client keeps no list of its own.
    /// </summary>
    public event Action<ECoSReply>? ReplyReceived { add => _dispatcher.ReplyReceived += value; remove => _dispatcher.ReplyReceived -= value; }
    public event Action<ECoSEvent>? EventReceived { add => _dispatcher.EventReceived += value; remove => _dispatcher.EventReceived -= value; }

    public async Task<ECoSDeviceInformation> GetDeviceInformationAsync(CancellationToken cancellationToken)
    {
        // The three version strings are searched across every returned line and option.
        var reply = await _dispatcher.ExecuteAsync(ECoSCommand.Get(ECoSObjectIds.System, ECoSOption.Flag("info")) with { Priority = ECoSCommandPriority.Low }, cancellationToken);
        return new(
            Value(reply, "ProtocolVersion"),
            Value(reply, "ApplicationVersion"),
            Value(reply, "HardwareVersion"));
        // Takes the first value of the first option whose name matches case-insensitively on any
        // line. A missing option yields an empty string rather than null.
        static string Value(ECoSReply reply, string name) => reply.Data.SelectMany(line => line.Options).FirstOrDefault(option => option.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.FirstOrDefault() ?? "";
    }

    public async Task<ECoSSystemState> GetSystemStateAsync(CancellationToken cancellationToken)
    {
        var reply = await _dispatcher.ExecuteAsync(ECoSCommand.Get(ECoSObjectIds.System, ECoSOption.Flag("status")) with { Priority = ECoSCommandPriority.High }, cancellationToken);
        // When no status option comes back, null is passed on, and ParseSystemState maps it to
        // Unknown.
        return ParseSystemState(reply.Data.SelectMany(line => line.Options).FirstOrDefault(option => option.Name.Equals("status", StringComparison.OrdinalIgnoreCase))?.FirstOrDefault());
    }

    public Task<ECoSReply> SetSystemStateAsync(bool powerOn, CancellationToken cancellationToken)
        => _dispatcher.ExecuteAsync(ECoSCommand.Set(ECoSObjectIds.System, ECoSOption.Flag(powerOn ? "go" : "stop")) with { Priority = ECoSCommandPriority.Critical }, cancellationToken);

    public Task<ECoSReply> RequestViewAsync(ushort objectId, CancellationToken cancellationToken)
        => _dispatcher.ExecuteAsync(ECoSCommand.Request(objectId, ECoSOption.Flag("view")) with { Priority = ECoSCommandPriority.Low }, cancellationToken);
    public Task<ECoSReply> ReleaseViewAsync(ushort objectId, CancellationToken cancellationToken)
        => _dispatcher.ExecuteAsync(ECoSCommand.Release(objectId, ECoSOption.Flag("view")) with { Priority = ECoSCommandPriority.Low }, cancellationToken);

    /// <summary>
    /// With force set, a "force" flag is sent alongside "control" in the same request.
    /// </summary>
    public Task<ECoSReply> RequestControlAsync(ushort objectId, bool force, CancellationToken cancellationToken)
        => _dispatcher.ExecuteAsync(ECoSCommand.Request(objectId, force ? new[] { ECoSOption.Flag("control"), ECoSOption.Flag("force") } : new[] { ECoSOption.Flag("control") }) with { Priority = ECoSCommandPriority.High }, cancellationToken);
    public Task<ECoSReply> ReleaseControlAsync(ushort objectId, CancellationToken cancellationToken)
        => _dispatcher.ExecuteAsync(ECoSCommand.Release(objectId, ECoSOption.Flag("control")) with { Priority = ECoSCommandPriority.High }, cancellationToken);

    public async Task<IReadOnlyList<ECoSLocomotive>> GetLocomotivesAsync(bool subscribe, CancellationToken cancellationToken)
    {
        var reply = await _dispatcher.ExecuteAsync(ECoSCommand.QueryObjects(
            ECoSObjectIds.LocomotiveManager,
            ECoSOption.Flag("name"),
            ECoSOption.Flag("addr"),
            ECoSOption.Flag("protocol")) with { Priority = ECoSCommandPriority.Low }, cancellationToken);
        var locomotives = new List<ECoSLocomotive>();
        foreach (var line in reply.Data.Where(line => line.ObjectId != ECoSObjectIds.LocomotiveManager))
        {
            // Each locomotive costs several sequential round trips inside GetLocomotiveAsync,
            // including its function scan. The view request follows only after that object has
            // been read.
            locomotives.Add(await GetLocomotiveAsync(line.ObjectId, cancellationToken));
            if (subscribe) await RequestViewAsync(line.ObjectId, cancellationToken);
        }
        return locomotives;
    }

    public async Task<ECoSLocomotive> GetLocomotiveAsync(ushort objectId, CancellationToken cancellationToken)
    {
        // Main attributes and the description are read in two separate requests and merged
        // afterwards.
        var reply = await _dispatcher.ExecuteAsync(ECoSCommand.Get(objectId,
            ECoSOption.Flag("addr"), ECoSOption.Flag("name"), ECoSOption.Flag("protocol"),
            ECoSOption.Flag("profile"), ECoSOption.Flag("sniffer"), ECoSOption.Flag("favorite"),
            ECoSOption.Flag("speedindicator"), ECoSOption.Flag("speed"), ECoSOption.Flag("speedstep"),
            ECoSOption.Flag("dir")) with { Priority = ECoSCommandPriority.Low }, cancellationToken);
        var description = await _dispatcher.ExecuteAsync(ECoSCommand.Get(objectId, ECoSOption.Flag("locodesc")) with { Priority = ECoSCommandPriority.Low }, cancellationToken);
        // Options from both replies are combined, keeping only lines for this object. Main-reply
        // options come first, so they win in the first-match lookups below.
        var all = reply.Data.Where(line => line.ObjectId == objectId).SelectMany(line => line.Options)
            .Concat(description.Data.Where(line => line.ObjectId == objectId).SelectMany(line => line.Options)).ToArray();
        // Whichever of "locodesc" or "symbol" appears first in the combined order supplies the
        // description text.
        var locodesc = all.FirstOrDefault(option => option.Name.Equals("locodesc", StringComparison.OrdinalIgnoreCase)
            || option.Name.Equals("symbol", StringComparison.OrdinalIgnoreCase));
        var functions = await GetFunctionsAsync(objectId, cancellationToken);
        string? Value(string name) => all.FirstOrDefault(option => option.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.FirstOrDefault();
        int Int(string name) => int.TryParse(Value(name), out var value) ? value : 0;
        // Fallbacks apply here: unparsable or missing numbers become 0, while sniffer becomes null
        // instead. Favorite is true if either spelling is nonzero. Direction is true only when dir
        // is 1, the value SetLocomotiveDirectionAsync sends for reverse. Every option not in
        // KnownLocomotiveOptions is passed through as an extra.
        return new ECoSLocomotive(objectId, Value("name") ?? "", Int("addr"), Value("protocol") ?? "", Value("profile") ?? "", int.TryParse(Value("sniffer"), out var sniffer) ? sniffer : null,
            Int("favorite") != 0 || Int("favorit") != 0, Int("speedindicator"), Int("speed"), Int("speedstep"), Int("dir") == 1, functions,
            locodesc?.Values.FirstOrDefault()?.Value ?? "",
            all.Where(option => !KnownLocomotiveOptions.Contains(option.Name, StringComparer.OrdinalIgnoreCase)).ToArray());
    }

    /// <summary>
    /// Both spellings of favorite are listed, so neither ends up among the extras.
    /// </summary>
    private static readonly string[] KnownLocomotiveOptions = ["addr", "name", "protocol", "profile", "sniffer", "favorite", "favorit", "speedindicator", "speed", "speedstep", "dir", "locodesc", "symbol"];

    /// <summary>
    /// Works in three phases: existence probing, descriptions, then current on/off states. Each
    /// phase is batched ten function numbers per request.
    /// </summary>
    private async Task<IReadOnlyList<ECoSLocomotiveFunction>> GetFunctionsAsync(ushort objectId, CancellationToken cancellationToken)
    {
        var functions = new List<ECoSLocomotiveFunction>();
        // Batches start at 0, 10, and so on up to 120. For a maximum of 127, the last batch has
        // Math.Min(10, 127 - 120 + 1) = 8 numbers, 120 to 127.
        for (var first = 0; first <= _functionDiscoveryMaximum; first += 10)
        {
            var options = Enumerable.Range(first, Math.Min(10, _functionDiscoveryMaximum - first + 1))
                .Select(number => new ECoSOption("funcexists", ECoSOptionValue.Number(number))).ToArray();
            var reply = await _dispatcher.ExecuteAsync(ECoSCommand.Get(objectId, options) with { Priority = ECoSCommandPriority.Low }, cancellationToken);
            foreach (var option in reply.Data.Where(line => line.ObjectId == objectId).SelectMany(line => line.OptionsNamed("funcexists")))
            {
                // An entry counts only with a parsable number and a positive type. For example,
                // "funcexists[3,0]" is dropped, while "funcexists[3,5]" becomes function 3 with
                // initial description "5". Type 1 gives an empty description.
                if (option.Values.Count >= 2 && int.TryParse(option.Values[0].Value, out var number) && int.TryParse(option.Values[1].Value, out var functionType) && functionType > 0)
                {
                    var momentary = option.Values.Skip(2).Any(value => value.Value.Equals("moment", StringComparison.OrdinalIgnoreCase));
                    functions.Add(new(number, functionType > 1 ? functionType.ToString() : "", momentary, true, false));
                }
            }
        }
        // With no functions found, the description and state phases are skipped entirely.
        if (functions.Count == 0) return Array.Empty<ECoSLocomotiveFunction>();
        // Keyed by function number. If a number is returned twice, the later entry overwrites the
        // earlier one.
        var described = new Dictionary<int, (string Description, bool Momentary)>();
        foreach (var batch in functions.Chunk(10))
        {
            var reply = await _dispatcher.ExecuteAsync(ECoSCommand.Get(
                objectId,
                batch.Select(function => new ECoSOption("funcdesc", ECoSOptionValue.Number(function.Number))).ToArray()) with { Priority = ECoSCommandPriority.Low }, cancellationToken);
            foreach (var texts in reply.Data.Where(line => line.ObjectId == objectId).SelectMany(line => line.OptionsNamed("funcdesc")))
            {
                // Needs a parsable number plus a text value. A trailing "moment" value marks the
                // function momentary.
                if (texts.Values.Count >= 2 && int.TryParse(texts.Values[0].Value, out var number))
                    described[number] = (texts.Values[1].Value, texts.Values.Skip(2).Any(value => value.Value.Equals("moment", StringComparison.OrdinalIgnoreCase)));
            }
        }
        var result = new List<ECoSLocomotiveFunction>();
        foreach (var batch in functions.Chunk(10))
        {
            var reply = await _dispatcher.ExecuteAsync(ECoSCommand.Get(
                objectId,
                batch.Select(function => new ECoSOption("func", ECoSOptionValue.Number(function.Number))).ToArray()) with { Priority = ECoSCommandPriority.Low }, cancellationToken);
            // ToDictionary throws if one reply repeats a function number, and entries with fewer
            // than two values are ignored.
            var values = reply.Data.Where(line => line.ObjectId == objectId).SelectMany(line => line.OptionsNamed("func"))
                .Where(option => option.Values.Count >= 2).ToDictionary(option => option.Values[0].AsInt32(), option => option.Values[1].AsBoolean());
            // Momentary is true if either the existence reply or the description reply said
            // "moment". A function whose state is absent from the reply gets false.
            result.AddRange(batch.Select(function => described.TryGetValue(function.Number, out var texts)
                ? function with { Description = texts.Description, Momentary = function.Momentary || texts.Momentary, State = values.GetValueOrDefault(function.Number) }
                : function with { State = values.GetValueOrDefault(function.Number) }));
        }
        return result;
    }

    public async Task<IReadOnlyList<ECoSAccessory>> GetAccessoriesAsync(bool subscribe, CancellationToken cancellationToken)
    {
        // Same pattern as locomotives: query the accessory manager, skip its own line, then fetch
        // each accessory separately.
        var reply = await _dispatcher.ExecuteAsync(ECoSCommand.QueryObjects(
            ECoSObjectIds.AccessoryManager,
            ECoSOption.Flag("name1"),
            ECoSOption.Flag("addr")) with { Priority = ECoSCommandPriority.Low }, cancellationToken);
        var result = new List<ECoSAccessory>();
        foreach (var line in reply.Data.Where(line => line.ObjectId != ECoSObjectIds.AccessoryManager))
        {
            result.Add(await GetAccessoryAsync(line.ObjectId, cancellationToken));
            if (subscribe) await RequestViewAsync(line.ObjectId, cancellationToken);
        }
        return result;
    }

    public async Task<ECoSAccessory> GetAccessoryAsync(ushort objectId, CancellationToken cancellationToken)
    {
        var reply = await _dispatcher.ExecuteAsync(ECoSCommand.Get(objectId,
            ECoSOption.Flag("state"), ECoSOption.Flag("addr"), ECoSOption.Flag("addrext"),
            ECoSOption.Flag("protocol"), ECoSOption.Flag("name1"), ECoSOption.Flag("name2"),
            ECoSOption.Flag("name3"), ECoSOption.Flag("symbol"), ECoSOption.Flag("mode"),
            ECoSOption.Flag("duration")) with { Priority = ECoSCommandPriority.Low }, cancellationToken);
        var all = reply.Data.Where(line => line.ObjectId == objectId).SelectMany(line => line.Options).ToArray();
        // Keeps every addrext value as a string. When the option is missing, the result is an
        // empty array.
        var addressExtension = all.FirstOrDefault(option => option.Name.Equals("addrext", StringComparison.OrdinalIgnoreCase))?.Values.Select(value => value.Value).ToArray() ?? Array.Empty<string>();
        string? Value(string name) => all.FirstOrDefault(option => option.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.FirstOrDefault();
        int Int(string name) => int.TryParse(Value(name), out var value) ? value : 0;
        // Missing or unparsable state becomes -1, not 0, while symbol and duration become null.
        // Address falls back to 0.
        return new ECoSAccessory(objectId, int.TryParse(Value("state"), out var state) ? state : -1, Int("addr"), addressExtension,
            Value("protocol") ?? "", Value("name1") ?? "", Value("name2") ?? "", Value("name3") ?? "",
            int.TryParse(Value("symbol"), out var symbol) ? symbol : null, Value("mode") ?? "",
            int.TryParse(Value("duration"), out var duration) ? duration : null,
            all.Where(option => !KnownAccessoryOptions.Contains(option.Name, StringComparer.OrdinalIgnoreCase)).ToArray());
    }

    private static readonly string[] KnownAccessoryOptions = ["state", "addr", "addrext", "protocol", "name1", "name2", "name3", "symbol", "mode", "duration"];

    public async Task<IReadOnlyList<ECoSFeedbackModule>> GetFeedbackModulesAsync(bool subscribe, CancellationToken cancellationToken)
    {
        // Only the port count comes from the query. Occupancy and RailCom detail need further
        // requests per module.
        var reply = await _dispatcher.ExecuteAsync(ECoSCommand.QueryObjects(ECoSObjectIds.FeedbackManager, ECoSOption.Flag("ports")) with { Priority = ECoSCommandPriority.Low }, cancellationToken);
        var modules = new List<ECoSFeedbackModule>();
        foreach (var line in reply.Data.Where(line => line.ObjectId != ECoSObjectIds.FeedbackManager))
        {
            var count = line.Option("ports")?.Values.FirstOrDefault()?.AsInt32() ?? 0;
            var state = await _dispatcher.ExecuteAsync(ECoSCommand.Get(line.ObjectId, ECoSOption.Flag("state")) with { Priority = ECoSCommandPriority.Low }, cancellationToken);
            // The parse result is ignored. An unparsable or missing state leaves occupancy at 0.
            ulong.TryParse(state.Data.SelectMany(item => item.OptionsNamed("state")).FirstOrDefault()?.FirstOrDefault() ?? "0", out var occupancy);
            var railcom = new List<ECoSRailCom>();
            // Sends one request per port, so a 16-port module costs 16 sequential requests after
            // its state read.
            for (var port = 0; port < count; port++)
            {
                try
                {
                    var pulse = await _dispatcher.ExecuteAsync(ECoSCommand.Get(line.ObjectId, new ECoSOption("railcom", ECoSOptionValue.Number(port))) with { Priority = ECoSCommandPriority.Low }, cancellationToken);
                    var values = pulse.Data.SelectMany(item => item.OptionsNamed("railcom")).FirstOrDefault()?.Values;
                    // Keeps an entry only when it has at least three values and a positive second
                    // value.
                    if (values is { Count: >= 3 } && values[1].AsInt32() > 0) railcom.Add(new(values[0].AsInt32(), values[1].AsInt32(), values[2].Value));
                }
                // RailCom is optional feedback detail, not occupancy. A module may
                // support occupancy but reject queries for individual RailCom ports.
                catch (ECoSCommandException) { break; }
            }
            // Every option except "ports" is kept as an extra on the module.
            modules.Add(new(line.ObjectId, count, occupancy, railcom,
                line.Options.Where(option => !option.Name.Equals("ports", StringComparison.OrdinalIgnoreCase)).ToArray()));
            if (subscribe) await RequestViewAsync(line.ObjectId, cancellationToken);
        }
        return modules;
    }

    public async Task<IReadOnlyList<ECoSDevice>> GetDevicesAsync(CancellationToken cancellationToken)
    {
        // Devices are built directly from the query reply, with no per-device get request.
        var reply = await _dispatcher.ExecuteAsync(ECoSCommand.QueryObjects(
            ECoSObjectIds.DeviceManager,
            ECoSOption.Flag("name"),
            ECoSOption.Flag("type"),
            ECoSOption.Flag("serial")) with { Priority = ECoSCommandPriority.Low }, cancellationToken);
        return reply.Data.Where(line => line.ObjectId != ECoSObjectIds.DeviceManager)
            .Select(line => new ECoSDevice(line.ObjectId,
                Value(line, "name"), Value(line, "type"), Value(line, "serial"), line.Options))
            .ToArray();
        static string Value(ECoSDataLine line, string name) => line.Option(name)?.FirstOrDefault() ?? "";
    }

    public async Task<ECoSReply> GetLocomotiveRuntimeAsync(ushort id, IReadOnlyList<int> functions, CancellationToken cancellationToken)
    {
        // Speed, speedstep, dir and one func option per requested number are read in a single High
        // priority request.
        var reply = await _dispatcher.ExecuteAsync(ECoSCommand.Get(
            id,
            new List<ECoSOption> { ECoSOption.Flag("speed"), ECoSOption.Flag("speedstep"), ECoSOption.Flag("dir") }
                .Concat(functions.Select(n => new ECoSOption("func", ECoSOptionValue.Number(n))))
                .ToArray()) with { Priority = ECoSCommandPriority.High }, cancellationToken);
        var options = reply.Data.Where(d => d.ObjectId == id).SelectMany(d => d.Options).ToArray();
        // The reply is rejected unless speed lies within 0 and ECoSSpeedCodec.Maximum, dir is 0 or
        // 1, and every requested function has a value of exactly "0" or "1". Unlike the other
        // lookups here, these name comparisons are case-sensitive.
        if (!int.TryParse(options.FirstOrDefault(o => o.Name == "speed")?.FirstOrDefault(), out var speed) || speed is < 0 or > ECoSSpeedCodec.Maximum
            || !int.TryParse(options.FirstOrDefault(o => o.Name == "dir")?.FirstOrDefault(), out var direction) || direction is not (0 or 1)
            || functions.Any(n => !options.Any(o => o.Name == "func" && o.Values.Count >= 2 && o.Values[0].Value == n.ToString(System.Globalization.CultureInfo.InvariantCulture) && o.Values[1].Value is "0" or "1")))
            throw new ECoSProtocolException($"Incomplete runtime observation for locomotive {id}.");
        // The raw reply is returned once validated, and callers read the values from it
        // themselves.
        return reply;
    }
    /// <summary>
    /// Sets speed to 0, unlike EmergencyStopLocomotiveAsync, which sends the "stop" flag. Both run
    /// at Critical priority.
    /// </summary>
    public Task<ECoSReply> StopLocomotiveAsync(ushort id, CancellationToken cancellationToken)
        => _dispatcher.ExecuteAsync(ECoSCommand.Set(id, ECoSOption.Number("speed", 0)) with { Priority = ECoSCommandPriority.Critical }, cancellationToken);

    /// <summary>
    /// The coalescing key includes the locomotive id, so "speed:12" and "speed:13" never share a
    /// key.
    /// </summary>
    public Task<ECoSReply> SetLocomotiveSpeedAsync(ushort id, double normalized, CancellationToken cancellationToken)
        => _dispatcher.ExecuteAsync(ECoSCommand.Set(id, ECoSOption.Number("speed", ECoSSpeedCodec.Encode(normalized))) with { Priority = ECoSCommandPriority.Coalescable, CoalescingKey = $"speed:{id}" }, cancellationToken);

    public Task<ECoSReply> EmergencyStopLocomotiveAsync(ushort id, CancellationToken cancellationToken)
        => _dispatcher.ExecuteAsync(ECoSCommand.Set(id, ECoSOption.Flag("stop")) with { Priority = ECoSCommandPriority.Critical }, cancellationToken);

    /// <summary>
    /// No priority is set here or in SetLocomotiveFunctionAsync, so the command keeps its default
    /// priority.
    /// </summary>
    public Task<ECoSReply> SetLocomotiveDirectionAsync(ushort id, bool reverse, CancellationToken cancellationToken)
        => _dispatcher.ExecuteAsync(ECoSCommand.Set(id, ECoSOption.Number("dir", reverse ? 1 : 0)), cancellationToken);

    public Task<ECoSReply> SetLocomotiveFunctionAsync(ushort id, int number, bool value, CancellationToken cancellationToken)
        => _dispatcher.ExecuteAsync(ECoSCommand.Set(id, new ECoSOption("func", ECoSOptionValue.Number(number), ECoSOptionValue.Number(value ? 1 : 0))), cancellationToken);

    public Task<ECoSReply> SetAccessoryPortAsync(string protocol, int address, bool green, CancellationToken cancellationToken)
    {
        // Addresses outside 1 to 2048 throw before anything is sent.
        if (address is < 1 or > 2048) throw new ArgumentOutOfRangeException(nameof(address));
        var normalized = protocol.Trim().ToLowerInvariant();
        // Only "motorola", "mm" or "mot", after trimming and lowercasing, select MOT, and anything
        // else selects DCC. For example, protocol " MM ", address 5 and green produce "MOT5g",
        // while "dcc", 5 and red produce "DCC5r".
        var protocolPrefix = normalized == "motorola" || normalized == "mm" || normalized == "mot" ? "MOT" : "DCC";
        return _dispatcher.ExecuteAsync(ECoSCommand.Set(ECoSObjectIds.AccessoryManager, ECoSOption.Scalar("switch", $"{protocolPrefix}{address}{(green ? 'g' : 'r')}")), cancellationToken);
    }

    /// <summary>
    /// Input is trimmed and uppercased, so " go " maps to TrackPowerOn. Null or unrecognised text
    /// maps to Unknown.
    /// </summary>
    public static ECoSSystemState ParseSystemState(string? value) => (value ?? "").Trim().ToUpperInvariant() switch
    {
        "GO" => ECoSSystemState.TrackPowerOn,
        "STOP" => ECoSSystemState.TrackPowerOff,
        "SHUTDOWN" => ECoSSystemState.Shutdown,
        _ => ECoSSystemState.Unknown,
    };

    /// <summary>
    /// The state number is sent as given, with no range check.
    /// </summary>
    public Task<ECoSReply> SetAccessoryStateAsync(ushort id, int state, CancellationToken cancellationToken)
        => _dispatcher.ExecuteAsync(ECoSCommand.Set(id, ECoSOption.Number("state", state)), cancellationToken);
}
