/*
 * Mirrors the state of an ECoS command station and forwards control commands to it through an
 * ECoSProtocolClient. InitializeAsync reads device information and system state, subscribes the
 * manager views, and loads locomotives, accessories, feedback modules and, if available, devices.
 * After that, client events and replies update the entity dictionaries and accessory outputs, and
 * StateChanged is raised for event-driven changes. The accessory output table and the view set are
 * shared across handlers and guarded by one lock. DisposeAsync detaches the handlers, disposes the
 * control manager, releases every tracked view and finally disposes the dispatcher.
 */
using System.Collections.Concurrent;
using System.Globalization;
using PelroVik.Protocol.ECoS;

namespace PelroVik.Adapter.ECoS;

public sealed class ECoSSession : IAsyncDisposable
{
    private readonly ECoSProtocolClient client;                     private readonly ECoSCommandDispatcher dispatcher;
    /// <summary>
    /// Last known output per accessory port: true for green, false for red, null when unknown or
    /// conflicting. Guarded by gate.
    /// </summary>
    private readonly Dictionary<ECoSAccessoryPort, bool?> accessoryOutputs = new();
    /// <summary>
    /// Ids of views that DisposeAsync will release. gate guards both this set and accessoryOutputs.
    /// </summary>
    private readonly HashSet<ushort> views = []; private readonly object gate = new();

    public ECoSDeviceInformation DeviceInformation { get; private set; } = new("", "", "");
    public ECoSSystemState SystemState { get; private set; } = ECoSSystemState.Unknown;
    public ConcurrentDictionary<ushort, ECoSLocomotive> Locomotives { get; } = [];
    public ConcurrentDictionary<ushort, ECoSAccessory> Accessories { get; } = [];
    public ConcurrentDictionary<ushort, ECoSFeedbackModule> FeedbackModules { get; } = [];
    public ConcurrentDictionary<ushort, ECoSDevice> Devices { get; } = [];
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it without holding gate.
    /// </summary>
    public IReadOnlyDictionary<ECoSAccessoryPort, bool?> AccessoryOutputSnapshot()
    { lock (gate) return new Dictionary<ECoSAccessoryPort, bool?>(accessoryOutputs); }
    /// <summary>
    /// Returns null when the protocol is not recognized or the port has never been observed,
    /// because the default of bool? is null.
    /// </summary>
    public bool? AccessoryOutput(string protocol, int address)
    {
        var key = ECoSAccessoryOutputs.Protocol(protocol);
        lock (gate) return key is null ? null
            : accessoryOutputs.GetValueOrDefault(new ECoSAccessoryPort(key, address));
    }
    /// <summary>
    /// When initial is true and a port already holds a different value, the port becomes null. For
    /// example, two accessories loaded at start that both cover address 5, one decoding true and
    /// the other false, leave address 5 unknown. Later events simply overwrite the value.
    /// </summary>
    private void ObserveAccessory(ECoSAccessory accessory, bool initial = false)
    {
        var protocol = ECoSAccessoryOutputs.Protocol(accessory.Protocol);
        if (protocol is null) return;
        var state = ECoSAccessoryOutputs.Decode(accessory);
        lock (gate)
        {
            foreach (var address in ECoSAccessoryOutputs.Addresses(accessory))
            {
                var port = new ECoSAccessoryPort(protocol, address);
                // Addresses the decoder gave no state for keep their previous value, unless the
                // whole result is empty (handled below).
                if (!state.TryGetValue(address, out var observed)) continue;
                accessoryOutputs[port] = initial && accessoryOutputs.TryGetValue(port, out var previous) && previous != observed
                    ? null : observed;
            }
            // A decoder that cannot infer a commanded state leaves every
            // address of the accessory unknown.
            if (state.Count == 0)
                foreach (var address in ECoSAccessoryOutputs.Addresses(accessory))
                    accessoryOutputs[new(protocol, address)] = null;
        }
    }
    /// <summary>
    /// Only a reply to "set" on the accessory manager with a switch option counts. The value is a
    /// three-character protocol prefix, a decimal address and a trailing 'g' or 'r'. For "abc12r",
    /// "abc" goes to the protocol lookup, 12 is the address, and false is stored.
    /// </summary>
    private void OnAccessoryReply(ECoSReply reply)
    {
        if (reply.Command.Name != "set" || reply.Command.ObjectId != ECoSObjectIds.AccessoryManager) return;
        var switchValue = reply.Command.Options.FirstOrDefault(o => o.Name == "switch")?.FirstOrDefault();
        // A length of at least 5 allows the prefix, one digit and the suffix. NumberStyles.None
        // rejects signs and whitespace in the address.
        if (switchValue is { Length: >= 5 } && switchValue[^1] is 'g' or 'r'
            && int.TryParse(switchValue[3..^1], NumberStyles.None, CultureInfo.InvariantCulture, out var address)
            && ECoSAccessoryOutputs.Protocol(switchValue[..3]) is { } protocol)
            lock (gate) accessoryOutputs[new(protocol, address)] = switchValue[^1] == 'g';
    }
    /// <summary>
    /// Sends the command only. The recorded output changes when a matching reply reaches
    /// OnAccessoryReply.
    /// </summary>
    public Task SetAccessoryPortAsync(string protocol, int address, bool green, CancellationToken cancellationToken)
        => client.SetAccessoryPortAsync(protocol, address, green, cancellationToken);

    /// <summary>
    /// Handlers are attached here, before InitializeAsync. Events for ids not yet loaded fall
    /// through every branch of OnEvent and are ignored.
    /// </summary>
    public ECoSSession(ECoSProtocolClient client, ECoSCommandDispatcher dispatcher, ECoSControlManager controls)
    {
        (this.client, this.dispatcher, Controls) = (client, dispatcher, controls);
        client.EventReceived += OnEvent;
        client.ReplyReceived += OnAccessoryReply;
        client.ReplyReceived += OnLocomotiveReply;
    }
    public ECoSControlManager Controls { get; }
    /// <summary>
    /// Sorted copy taken under the lock.
    /// </summary>
    public IReadOnlyList<ushort> ViewSubscriptions { get { lock (gate) return views.Order().ToArray(); } }
    public string? DeviceInventoryWarning { get; private set; }

    /// <summary>
    /// Raised synchronously from OnEvent and RefreshSystemCoreAsync. It is not raised while
    /// InitializeAsync loads data.
    /// </summary>
    public event Action<ECoSSessionEvent>? StateChanged;
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        DeviceInformation = await client.GetDeviceInformationAsync(cancellationToken);
        SystemState = await client.GetSystemStateAsync(cancellationToken);
        // Object ids from the lists below are only recorded by TrackView, not requested through
        // RequestViewAsync. They are still released on disposal.
        foreach (ushort view in new ushort[] { ECoSObjectIds.System, ECoSObjectIds.LocomotiveManager, ECoSObjectIds.AccessoryManager, ECoSObjectIds.FeedbackManager })
            await ViewAsync(view, cancellationToken);

        foreach (var locomotive in await client.GetLocomotivesAsync(true, cancellationToken))
        { Locomotives[locomotive.ObjectId] = locomotive; TrackView(locomotive.ObjectId); }
        foreach (var accessory in await client.GetAccessoriesAsync(true, cancellationToken))
        { Accessories[accessory.ObjectId] = accessory; ObserveAccessory(accessory, true); TrackView(accessory.ObjectId); }
        foreach (var module in await client.GetFeedbackModulesAsync(true, cancellationToken))
        { FeedbackModules[module.ObjectId] = module; TrackView(module.ObjectId); }
        // The device catalog is optional: an error 15 on the device view is
        // recorded as a warning instead of failing the initialization.
        try
        {
            await ViewAsync(ECoSObjectIds.DeviceManager, cancellationToken);
            foreach (var device in await client.GetDevicesAsync(cancellationToken))
                Devices[device.ObjectId] = device;
        }
        catch (ECoSCommandException exception) when (exception.Reply.Error.Code == 15 && exception.Reply.Command.ObjectId == ECoSObjectIds.DeviceManager)
        { DeviceInventoryWarning = exception.Message; }
    }
    /// <summary>
    /// The id is tracked only after the request succeeds, so a failed view is never released later.
    /// </summary>
    private async Task ViewAsync(ushort id, CancellationToken cancellationToken)
    { await client.RequestViewAsync(id, cancellationToken); TrackView(id); }
    private void TrackView(ushort id) { lock (gate) views.Add(id); }
    public Task SetSystemPowerAsync(bool on, CancellationToken cancellationToken)
        => client.SetSystemStateAsync(on, cancellationToken);
    public Task RefreshSystemAsync(CancellationToken cancellationToken)
        => RefreshSystemCoreAsync(cancellationToken);
    private async Task RefreshSystemCoreAsync(CancellationToken cancellationToken)
    {
        // If the query throws, SystemState is unchanged and no event is raised.
        SystemState = await client.GetSystemStateAsync(cancellationToken);
        StateChanged?.Invoke(new(ECoSSessionEventKind.System, ECoSObjectIds.System));
    }
    /// <summary>
    /// Returns null for an unknown id without contacting the station. Functions default to every
    /// known function number and are requested ten at a time. For example, 23 functions give
    /// requests of 10, 10 and 3, while none gives one request with an empty list. The returned
    /// value is whatever the dictionary holds once the awaits finish, as updated by
    /// OnLocomotiveReply.
    /// </summary>
    public async Task<ECoSLocomotive?> RefreshLocomotiveAsync(ushort id, CancellationToken cancellationToken,
        IReadOnlyList<int>? functions = null)
    {
        if (!Locomotives.TryGetValue(id, out var locomotive)) return null;
        var selected = functions ?? locomotive.Functions.Select(f => f.Number).ToArray();
        var chunks = selected.Chunk(10).ToArray();
        if (chunks.Length == 0)
            await client.GetLocomotiveRuntimeAsync(id, Array.Empty<int>(), cancellationToken);
        else
            foreach (var chunk in chunks)
                await client.GetLocomotiveRuntimeAsync(id, chunk, cancellationToken);
        return Locomotives.GetValueOrDefault(id);
    }
    private void OnLocomotiveReply(ECoSReply reply)
    {
        // Only a GET limited to runtime options updates a known locomotive.
        if (reply.Command.Name != "get" || reply.Command.Options.Any(o => o.Name is not ("speed" or "speedstep" or "dir" or "func"))
            || !Locomotives.TryGetValue(reply.Command.ObjectId, out var locomotive)) return;
        // Only data lines for this locomotive are merged. A get with no options also passes the
        // filter above.
        var options = reply.Data.Where(d => d.ObjectId == locomotive.ObjectId).SelectMany(d => d.Options).ToArray();
        Locomotives[locomotive.ObjectId] = Apply(locomotive, options);
    }

    /// <summary>
    /// Every locomotive command runs through Controls.ExecuteAsync, keyed by the locomotive id. The
    /// delegate uses the token that Controls passes to it.
    /// </summary>
    public Task StopLocomotiveAsync(ushort id, CancellationToken cancellationToken)
        => Controls.ExecuteAsync(id, token => client.StopLocomotiveAsync(id, token), cancellationToken);
    public Task SetSpeedAsync(ushort id, double speed, CancellationToken cancellationToken)
        => Controls.ExecuteAsync(id, token => client.SetLocomotiveSpeedAsync(id, speed, token), cancellationToken);
    public Task SetDirectionAsync(ushort id, bool reverse, CancellationToken cancellationToken)
        => Controls.ExecuteAsync(id, token => client.SetLocomotiveDirectionAsync(id, reverse, token), cancellationToken);
    public Task SetFunctionAsync(ushort id, int number, bool value, CancellationToken cancellationToken)
        => Controls.ExecuteAsync(id, token => client.SetLocomotiveFunctionAsync(id, number, value, token), cancellationToken);
    public Task EmergencyStopAsync(ushort id, CancellationToken cancellationToken)
        => Controls.ExecuteAsync(id, token => client.EmergencyStopLocomotiveAsync(id, token), cancellationToken);

    /// <summary>
    /// Checks the id in this order: system, locomotive, accessory, feedback module. The first match
    /// handles the event, and unknown ids change nothing.
    /// </summary>
    private void OnEvent(ECoSEvent message)
    {
        try
        {
            if (message.ObjectId == ECoSObjectIds.System)
            {
                var status = message.Data.SelectMany(
                    line => line.OptionsNamed("status")).FirstOrDefault()?.FirstOrDefault();
                // Without a status option the state is kept, but StateChanged is still raised.
                if (status is not null) SystemState = ECoSProtocolClient.ParseSystemState(status);
                StateChanged?.Invoke(new(ECoSSessionEventKind.System, message.ObjectId));
                return;
            }
            if (Locomotives.TryGetValue(message.ObjectId, out var current))
            {
                // StateChanged is raised even when no option was recognized.
                var updated = Apply(current, message.Data.SelectMany(line => line.Options).ToArray());
                Locomotives[message.ObjectId] = updated;
                StateChanged?.Invoke(new(ECoSSessionEventKind.Locomotive, message.ObjectId));
                return;
            }
            if (Accessories.TryGetValue(message.ObjectId, out var accessory))
            {
                var state = message.Data.SelectMany(
                    line => line.OptionsNamed("state")).FirstOrDefault()?.FirstOrDefault();
                // A non-numeric state becomes -1. Without a state option nothing changes and no
                // event is raised.
                if (state is not null) { var next = accessory with { State = int.TryParse(state, out var value) ? value : -1 };
                    Accessories[message.ObjectId] = next;
                    ObserveAccessory(next);
                    StateChanged?.Invoke(new(ECoSSessionEventKind.Accessory, message.ObjectId)); }
                return;
            }
            if (FeedbackModules.TryGetValue(message.ObjectId, out var feedback))
            {
                var state = message.Data.SelectMany(
                    line => line.OptionsNamed("state")).FirstOrDefault()?.FirstOrDefault();
                // A missing or unparsable state keeps the previous mask.
                var mask = state is not null && ulong.TryParse(state, out var value) ? value : feedback.State;
                var railCom = feedback.RailCom.ToDictionary(value => value.Port);
                // Each RAILCOM option carries port, detector and value; a detector
                // of zero removes the port.
                foreach (var option in message.Data.SelectMany(line => line.OptionsNamed("railcom")))
                {
                    // Options with fewer than three values, or with a non-numeric port or
                    // detector, are skipped.
                    if (option.Values.Count < 3
                        || !int.TryParse(option.Values[0].Value, out var port)
                        || !int.TryParse(option.Values[1].Value, out var detector))
                        continue;
                    // For example, values "2", "7", "x" set port 2 to detector 7 with value "x",
                    // while "2", "0", … remove port 2.
                    if (detector > 0) railCom[port] = new(port, detector, option.Values[2].Value);
                    else railCom.Remove(port);
                }
                // RailCom entries are rebuilt sorted by port, and StateChanged is raised for every
                // feedback event.
                FeedbackModules[message.ObjectId] = feedback with
                { State = mask, RailCom = railCom.Values.OrderBy(value => value.Port).ToArray() };
                StateChanged?.Invoke(new(ECoSSessionEventKind.Feedback, message.ObjectId));
            }
        }
        // A malformed numeric option cannot describe a usable entity.
        catch (FormatException) { }
    }

    /// <summary>
    /// Starts from the current values, and each recognized option overrides one of them, so later
    /// options win. Names match case-insensitively and unparsable values are ignored. A dir of 1
    /// means reverse and any other number means forward.
    /// </summary>
    private static ECoSLocomotive Apply(ECoSLocomotive value, IReadOnlyList<ECoSOption> options)
    {
        int speed = value.Speed, step = value.SpeedStep; var reverse = value.Reverse;
        var functions = value.Functions.ToDictionary(function => function.Number);
        foreach (var option in options)
        {
            if (option.Name.Equals("speed", StringComparison.OrdinalIgnoreCase) && int.TryParse(option.FirstOrDefault(), out var parsedSpeed)) speed = parsedSpeed;
            else if (option.Name.Equals("speedstep", StringComparison.OrdinalIgnoreCase) && int.TryParse(option.FirstOrDefault(), out var parsedStep)) step = parsedStep;
            else if (option.Name.Equals("dir", StringComparison.OrdinalIgnoreCase) && int.TryParse(option.FirstOrDefault(), out var parsedDirection)) reverse = parsedDirection == 1;
            else if (option.Name.Equals("func", StringComparison.OrdinalIgnoreCase) && option.Values.Count >= 2
                && int.TryParse(option.Values[0].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            {
                var state = option.Values[1].AsBoolean();
                // A known function keeps its other fields and takes the new state. An unknown
                // number creates a new entry with an empty name.
                functions[number] = functions.TryGetValue(number, out var current)
                    ? current with { State = state } : new(number, "", false, true, state);
            }
        }
        return value with { Speed = speed, SpeedStep = step, Reverse = reverse,
            Functions = functions.Values.OrderBy(function => function.Number).ToArray() };
    }

    public async ValueTask DisposeAsync()
    {
        // Handlers are detached first so no state changes arrive during teardown.
        client.EventReceived -= OnEvent;
        client.ReplyReceived -= OnAccessoryReply;
        client.ReplyReceived -= OnLocomotiveReply;
        await Controls.DisposeAsync();
        ushort[] subscribed;
        // The ids are copied under the lock because the releases below are awaited, and await is
        // not allowed inside a lock. They are released from the highest id down.
        lock (gate) subscribed = views.OrderDescending().ToArray();
        foreach (var view in subscribed)
        {
            // These failures are swallowed so the remaining views are still released. Other
            // exception types propagate.
            try { await client.ReleaseViewAsync(view, default); }
            catch (Exception exception) when (exception is ECoSCommandException or IOException or InvalidOperationException) { }
        }
        await dispatcher.DisposeAsync();
    }
}
