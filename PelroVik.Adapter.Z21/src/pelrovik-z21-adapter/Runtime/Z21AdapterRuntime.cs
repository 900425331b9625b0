/*
 * Bridges an adapter message contract to a Z21 session. Commands arriving through the Handle
 * methods run as background tasks that validate ids, look up per-locomotive or per-accessory
 * state, send Z21 commands and publish the resulting observations. A full-state request replaces
 * the registry of known locomotives or accessories, and later commands and unsolicited session
 * messages look entries up there by id or by digital address. A session change rewires the message
 * subscription, republishes hardware and system status, and resynchronizes all known state. One
 * lock guards the registries, context ids and output sink, while a semaphore per item serializes
 * commands to a single locomotive or accessory.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelroVik.Adapter.Core;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Protocol.Z21;

namespace PelroVik.Adapter.Z21;

/// <summary>
/// Implements four handler interfaces, and each Handle entry point returns at once, leaving the
/// work to a task started through Run. Results and failures come back only as AdapterMessage values
/// passed to the sink given to Connected.
/// </summary>
public sealed class Z21AdapterRuntime :
    IAdapterCommandHandler,
    IAdapterAccessoryCommandHandler,
    IAdapterSystemCommandHandler,
    IAdapterOperationHandler
{
    /// <summary>
    /// Mutable record for one bound locomotive. A full-state request that keeps the same id reuses
    /// this object, so its observed info, commanded functions, revision counter and semaphore carry
    /// over.
    /// </summary>
    private sealed class LocomotiveState(
        Guid id,
        LocomotiveDefinition definition,
        Z21SpeedStepMode speedMode)
    {
        public Guid Id { get; } = id;
        public LocomotiveDefinition Definition { get; set; } = definition;
        public Z21SpeedStepMode SpeedMode { get; set; } = speedMode;
        public Z21LocomotiveInfo? Observed { get; set; }
        /// <summary>
        /// Holds the last commanded value of functions sent through the group command, above F31,
        /// merged with observed values. The whole dictionary is sent on each group command, and
        /// Observation falls back to it when the central reports no value.
        /// </summary>
        public Dictionary<int, bool> CommandedHighFunctions { get; } = [];
        /// <summary>
        /// Incremented each time Observation builds a message, so consumers can order observations
        /// of this locomotive.
        /// </summary>
        public long Revision { get; set; }
        /// <summary>
        /// Admits one command at a time for this locomotive; commands for different locomotives run
        /// concurrently.
        /// </summary>
        public SemaphoreSlim Commands { get; } = new(1, 1);
    }

    /// <summary>
    /// Mutable record for one bound accessory, reused across full-state requests when the id is
    /// unchanged.
    /// </summary>
    private sealed class AccessoryState(Guid id, AccessoryDefinition definition)
    {
        public Guid Id { get; } = id;
        public AccessoryDefinition Definition { get; set; } = definition;
        /// <summary>
        /// Keyed by the configured 1-based output address; true means Output2 as read back, or the
        /// mapping's Closed flag as commanded.
        /// </summary>
        public Dictionary<int, bool> Outputs { get; } = [];
        /// <summary>
        /// Stays "unknown" until a command, a refresh or an incoming message resolves it to a
        /// mapped state.
        /// </summary>
        public string State { get; set; } = "unknown";
        public long Revision { get; set; }
        /// <summary>
        /// Selects the extended-accessory path for either protocol spelling; every other protocol
        /// string uses the turnout path.
        /// </summary>
        public bool Extended =>
            Definition.DecoderProtocol is "dcc-ext" or "dcc-extended";
        public SemaphoreSlim Commands { get; } = new(1, 1);
    }

    private readonly Z21ConnectionService connection;
    private readonly Z21Capabilities capabilities;
    private readonly Z21Options options;
    private readonly TimeProvider clock;
    private readonly ILogger<Z21AdapterRuntime> logger;
    /// <summary>
    /// Guards the three dictionaries, the three context ids, emit and subscribed. It is never held
    /// across an await.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, LocomotiveState> locomotives = [];
    /// <summary>
    /// Several locomotive ids may share one digital address, so each address maps to a list. It is
    /// rebuilt wholesale by ReindexLocomotives.
    /// </summary>
    private readonly Dictionary<int, List<LocomotiveState>> locomotivesByAddress = [];
    private readonly Dictionary<Guid, AccessoryState> accessories = [];
    private readonly CancellationToken stoppingToken;
    /// <summary>
    /// Each context holds the ContextId of the last command of its kind. It is attached to
    /// unsolicited observations that have no command of their own.
    /// </summary>
    private string locomotiveContext = "";
    private string accessoryContext = "";
    private string systemContext = "";
    /// <summary>
    /// Both revisions are adapter-wide counters advanced with Interlocked, separate from the
    /// per-item revisions.
    /// </summary>
    private long systemRevision;
    private long feedbackRevision;
    /// <summary>
    /// Null while no client is connected; Publish then discards messages.
    /// </summary>
    private Action<AdapterMessage>? emit;
    /// <summary>
    /// The session whose MessageReceived event currently has this runtime's handler attached.
    /// </summary>
    private Z21Session? subscribed;

    public Z21AdapterRuntime(
        Z21ConnectionService connection,
        Z21Capabilities capabilities,
        IOptions<Z21Options> options,
        TimeProvider clock,
        ILogger<Z21AdapterRuntime> logger,
        IHostApplicationLifetime lifetime)
    {
        this.connection = connection;
        this.capabilities = capabilities;
        this.options = options.Value;
        this.clock = clock;
        this.logger = logger;
        // Shutdown cancellation for the sends, waits and probes below. ObserveAsync treats
        // cancellation by this token as silent.
        stoppingToken = lifetime.ApplicationStopping;
        // Subscribing here means session changes are processed even before any client connects,
        // though their publishes are dropped until then.
        connection.SessionChanged += SessionChanged;
    }

    /// <summary>
    /// Installs the sink first, so the hardware and system messages below reach the new client.
    /// With no current session, PublishHardware reports the Connecting state.
    /// </summary>
    public void Connected(Action<AdapterMessage> output)
    {
        lock (gate) emit = output;
        PublishHardware(connection.Current);
        if (connection.Current is { } session)
            PublishSystem(session.SystemState, "", CurrentSystemContext());
    }

    public void Disconnected() { lock (gate) emit = null; }

    /// <summary>
    /// Each Handle call starts its command without awaiting it, so commands for different items may
    /// finish in any order.
    /// </summary>
    public void Handle(LocomotiveCommand command) => Run(ExecuteLocomotiveAsync(command));
    public void Handle(AccessoryCommand command) => Run(ExecuteAccessoryAsync(command));
    public void Handle(DigitalSystemCommand command) => Run(ExecuteSystemAsync(command));
    public void Handle(AdapterOperationRequest request) => Run(ExecuteOperationAsync(request));

    /// <summary>
    /// Called with null when the session is lost. Swaps the event subscription under the lock, then
    /// does the slower work outside it.
    /// </summary>
    private void SessionChanged(Z21Session? session)
    {
        lock (gate)
        {
            // Skips rewiring when the same session is reported again, so the handler is never
            // attached twice.
            if (!ReferenceEquals(subscribed, session))
            {
                if (subscribed is not null) subscribed.MessageReceived -= MessageReceived;
                subscribed = session;
                if (subscribed is not null)
                    subscribed.MessageReceived += MessageReceived;
            }
        }
        capabilities.Update(session);
        PublishHardware(session);
        if (session is not null)
        {
            PublishSystem(session.SystemState, "", CurrentSystemContext());
            // Resynchronization runs in the background; its failures are only logged by
            // ObserveAsync.
            Run(ResynchronizeKnownStateAsync(session));
        }
    }

    /// <summary>
    /// Handles one locomotive command end to end. Failures of the kinds accepted by Handled become
    /// a LocomotiveCommandFailed message; other exceptions escape to ObserveAsync and are only
    /// logged.
    /// </summary>
    private async Task ExecuteLocomotiveAsync(LocomotiveCommand command)
    {
        // Commands whose CommandId or ContextId is not a GUID are dropped without any reply.
        if (!Guid.TryParse(command.CommandId, out _) ||
            !Guid.TryParse(command.ContextId, out _)) return;
        try
        {
            var session = RequireSession();
            // A full-state request sets the locomotive context itself, inside
            // SynchronizeLocomotivesAsync.
            if (command.Kind == LocomotiveCommandKind.RequestFullState)
            {
                await SynchronizeLocomotivesAsync(session, command);
                return;
            }

            lock (gate) locomotiveContext = command.ContextId;
            // Needs no locomotive id and publishes nothing here; the resulting system state
            // arrives later as session messages.
            if (command.Kind == LocomotiveCommandKind.EmergencyStopAll)
            {
                await session.SendAsync(Z21Commands.EmergencyStopAll(), stoppingToken);
                return;
            }
            // An unparsable or unknown locomotive id is also dropped without a reply.
            if (!Guid.TryParse(command.LocomotiveId, out var id) ||
                !TryLocomotive(id, out var state)) return;

            await state.Commands.WaitAsync(stoppingToken);
            try
            {
                // Uses the cached observation and queries the central only on first use. Speed
                // commands reuse its direction and direction commands reuse its speed and stop
                // kind.
                var observed = state.Observed ?? await session.GetLocomotiveAsync(
                    state.Definition.DigitalAddress,
                    stoppingToken);
                state.Observed = observed;
                switch (command.Kind)
                {
                    case LocomotiveCommandKind.SetLocomotiveSpeed:
                        // The decoder mode is sent before every speed or direction command, but
                        // not before stops.
                        await EnsureLocomotiveModeAsync(session, state);
                        await session.SendAsync(
                            Z21Commands.SetLocomotiveDrive(
                                state.Definition.DigitalAddress,
                                command.NormalizedSpeed,
                                state.SpeedMode,
                                observed.Direction,
                                Z21StopKind.None),
                            stoppingToken);
                        break;
                    case LocomotiveCommandKind.SetLocomotiveDirection:
                        await EnsureLocomotiveModeAsync(session, state);
                        await session.SendAsync(
                            Z21Commands.SetLocomotiveDrive(
                                state.Definition.DigitalAddress,
                                observed.NormalizedSpeed,
                                state.SpeedMode,
                                command.Direction == LocomotiveDirection.Reverse
                                    ? Z21Direction.Reverse
                                    : Z21Direction.Forward,
                                observed.StopKind),
                            stoppingToken);
                        break;
                    // A normal stop sends speed 0 with the normal stop kind and keeps the observed
                    // direction.
                    case LocomotiveCommandKind.StopLocomotive:
                        await session.SendAsync(
                            Z21Commands.SetLocomotiveDrive(
                                state.Definition.DigitalAddress,
                                0,
                                state.SpeedMode,
                                observed.Direction,
                                Z21StopKind.Normal),
                            stoppingToken);
                        break;
                    case LocomotiveCommandKind.EmergencyStopLocomotive:
                        // Firmware at or above 1.43 gets the dedicated emergency-stop command.
                        // Older firmware gets a drive command with speed 0 and the emergency stop
                        // kind.
                        await session.SendAsync(
                            session.Firmware >= new Z21FirmwareVersion(1, 43)
                                ? Z21Commands.EmergencyStopLocomotive(
                                    state.Definition.DigitalAddress,
                                    session.Firmware)
                                : Z21Commands.SetLocomotiveDrive(
                                    state.Definition.DigitalAddress,
                                    0,
                                    state.SpeedMode,
                                    observed.Direction,
                                    Z21StopKind.Emergency),
                            stoppingToken);
                        break;
                    case LocomotiveCommandKind.SetLocomotiveFunction:
                        await SetFunctionAsync(
                            session,
                            state,
                            command.FunctionNumber,
                            command.FunctionOn,
                            command.CommandId,
                            command.ContextId);
                        // F0 to F31 continue to the read-back below. Higher functions return here
                        // because SetFunctionAsync already published a commanded-only observation.
                        if (command.FunctionNumber <= 31) break;
                        return;
                    // Sends nothing; the read-back and publish below serve as the state reply.
                    case LocomotiveCommandKind.RequestLocomotiveState:
                        break;
                    // Unrecognized kinds return without sending or publishing anything.
                    default: return;
                }
                // Re-reads the locomotive after the send, so the published observation carries the
                // central's reported values rather than the commanded ones.
                var observedInfo = await session.GetLocomotiveAsync(
                    state.Definition.DigitalAddress,
                    stoppingToken);
                state.Observed = observedInfo;
                PublishLocomotive(state, observedInfo, command.CommandId, command.ContextId);
            }
            finally { state.Commands.Release(); }
        }
        catch (Exception exception) when (Handled(exception))
        {
            // Logs only the exception type name; the client receives the reason code derived by
            // FailureReason.
            logger.LogWarning(
                "Z21 locomotive command failed ({ErrorType})",
                exception.GetType().Name);
            PublishLocomotiveFailure(command, FailureReason(exception));
        }
    }

    /// <summary>
    /// Replaces the registry with exactly the listed locomotives, then publishes one snapshot. An
    /// invalid item throws before the registry is touched, which yields an invalid-binding failure.
    /// </summary>
    private async Task SynchronizeLocomotivesAsync(
        Z21Session session,
        LocomotiveCommand command)
    {
        var next = new Dictionary<Guid, LocomotiveState>();
        foreach (var item in command.Locomotives)
        {
            if (!Guid.TryParse(item.LocomotiveId, out var id) ||
                !TrySpeedMode(item, out var mode))
                throw new ArgumentException(
                    $"Invalid Z21 locomotive binding {item.LocomotiveId}.");
            LocomotiveState? existing;
            lock (gate) existing = locomotives.GetValueOrDefault(id);
            // Reuses the existing state so the observation, commanded functions, revision and
            // semaphore survive a resync. Definition and mode are overwritten either way.
            var state = existing ?? new LocomotiveState(id, item.Clone(), mode);
            state.Definition = item.Clone();
            state.SpeedMode = mode;
            // If the list repeats an id, the later item wins.
            next[id] = state;
        }
        lock (gate)
        {
            locomotiveContext = command.ContextId;
            // The semaphores of removed locomotives are disposed. ToArray copies the keys first
            // because the loop removes from the dictionary it filters.
            foreach (var id in locomotives.Keys.Where(id => !next.ContainsKey(id)).ToArray())
            {
                locomotives[id].Commands.Dispose();
                locomotives.Remove(id);
            }
            foreach (var (id, state) in next) locomotives[id] = state;
            // Rebuilt while still under the lock, so address lookups never see the old index with
            // the new registry.
            ReindexLocomotives();
        }
        var snapshot = new FullStateSnapshot
        {
            CommandId = command.CommandId,
            ContextId = command.ContextId
        };
        // Queries run one at a time in ascending address order. If one query fails, no snapshot is
        // published, but the registry has already been replaced.
        foreach (var state in next.Values.OrderBy(value => value.Definition.DigitalAddress))
        {
            var info = await session.GetLocomotiveAsync(state.Definition.DigitalAddress, stoppingToken);
            state.Observed = info;
            snapshot.Locomotives.Add(Observation(state, info, command.CommandId, command.ContextId));
        }
        Publish(new AdapterMessage { FullStateSnapshot = snapshot });
    }

    /// <summary>
    /// Sends one function change after checking firmware and protocol limits. F32 and above go out
    /// as a group command carrying every known high function.
    /// </summary>
    private async Task SetFunctionAsync(
        Z21Session session,
        LocomotiveState state,
        int number,
        bool on,
        string commandId,
        string contextId)
    {
        var capability = Z21FunctionCodec.ForFirmware(session.Firmware);
        // Limit example: if the codec for the session firmware reports a maximum of 31, then F40
        // throws and is reported as unsupported-capability.
        if (number is < 0 || number > capability.MaximumCommandFunction)
            throw new NotSupportedException(
                $"F{number} is unavailable on firmware {session.Firmware}.");
        // Motorola modes accept only F0 to F4.
        if (state.SpeedMode is Z21SpeedStepMode.Motorola14 or Z21SpeedStepMode.Motorola28 &&
            number > 4)
            throw new NotSupportedException(
                "Motorola locomotive functions are limited to F0-F4.");
        if (number <= 31)
        {
            await session.SendAsync(
                Z21Commands.SetLocomotiveFunction(
                    state.Definition.DigitalAddress,
                    number,
                    on ? Z21FunctionSwitchType.On : Z21FunctionSwitchType.Off,
                    session.Firmware),
                stoppingToken);
            return;
        }
        // TryAdd seeds the dictionary from observed functions without overwriting earlier
        // commands. Example: if F35 was observed on and later commanded off, it stays off and is
        // sent off.
        foreach (var (known, value) in state.Observed?.Functions ??
            new Dictionary<int, bool>())
            state.CommandedHighFunctions.TryAdd(known, value);
        state.CommandedHighFunctions[number] = on;
        await session.SendAsync(
            Z21Commands.SetLocomotiveFunctionGroup(
                state.Definition.DigitalAddress,
                number,
                state.CommandedHighFunctions,
                session.Firmware),
            stoppingToken);
        // Observed was set by ExecuteLocomotiveAsync before this call, so the publish reflects the
        // last read-back plus the commanded high functions.
        PublishLocomotive(state, state.Observed, commandId, contextId);
    }

    /// <summary>
    /// Derives the decoder mode from the configured speed-step mode: Motorola modes select
    /// Motorola, all others select DCC.
    /// </summary>
    private async Task EnsureLocomotiveModeAsync(Z21Session session, LocomotiveState state)
    {
        var mode = state.SpeedMode is Z21SpeedStepMode.Motorola14 or Z21SpeedStepMode.Motorola28
            ? Z21DecoderMode.Motorola
            : Z21DecoderMode.Dcc;
        await session.SendAsync(
            Z21Commands.SetLocomotiveMode(state.Definition.DigitalAddress, mode),
            stoppingToken);
    }

    /// <summary>
    /// Handles one accessory command, with the same id checks, failure publishing and per-item
    /// serialization as the locomotive path.
    /// </summary>
    private async Task ExecuteAccessoryAsync(AccessoryCommand command)
    {
        if (!Guid.TryParse(command.CommandId, out _) ||
            !Guid.TryParse(command.ContextId, out _)) return;
        try
        {
            var session = RequireSession();
            if (command.Kind == AccessoryCommandKind.RequestAccessoryFullState)
            {
                await SynchronizeAccessoriesAsync(session, command);
                return;
            }

            lock (gate) accessoryContext = command.ContextId;
            if (!Guid.TryParse(command.AccessoryId, out var id) ||
                !TryAccessory(id, out AccessoryState state)) return;

            await state.Commands.WaitAsync(stoppingToken);
            try
            {
                // A state request refreshes from the central and publishes without sending any
                // output command.
                if (command.Kind == AccessoryCommandKind.RequestAccessoryState)
                {
                    await RefreshAccessoryAsync(session, state);
                    PublishAccessory(state, command.CommandId, command.ContextId);
                    return;
                }
                // Looks up the mapping for the target state. An unmapped state throws
                // ArgumentException (invalid-binding); several mappings for the same state make
                // SingleOrDefault throw InvalidOperationException (z21-command-failed).
                var mapping = state.Definition.StateMappings
                    .SingleOrDefault(value => value.State == command.TargetState) ??
                    throw new ArgumentException("The accessory state has no digital mapping.");
                // The extended path sends one command, using the first output address plus 3 and
                // the target state's position in AllowedStates. Example: states [red, green,
                // yellow], target yellow, address 10 sends value 2 to address 13.
                if (state.Extended)
                {
                    var extended = mapping.OutputCommands.FirstOrDefault() ??
                        throw new ArgumentException("An extended accessory needs an address.");
                    var allowedState = state.Definition.AllowedStates.IndexOf(command.TargetState);
                    // The index is -1 for a state missing from AllowedStates, and above 255 it
                    // would not fit the byte value.
                    if (allowedState is < 0 or > 255)
                        throw new ArgumentOutOfRangeException(nameof(command.TargetState));
                    await session.SendAsync(
                        Z21Commands.SetExtendedAccessory(extended.Address + 3, (byte)allowedState),
                        stoppingToken);
                }
                else
                    foreach (var output in mapping.OutputCommands)
                {
                    // Addresses must lie between 1 and 2048 and are sent zero-based, so address 1
                    // goes out as 0.
                    if (output.Address is < 1 or > 2048)
                        throw new ArgumentOutOfRangeException(nameof(output.Address));
                    var functionAddress = output.Address - 1;
                    await session.SendAsync(
                        Z21Commands.SetTurnout(functionAddress, output.Closed, output.Active, true),
                        stoppingToken);
                    // An active output is pulsed: after the optional AccessoryPulseMs wait, the
                    // same output is sent again inactive.
                    if (output.Active)
                    {
                        if (options.AccessoryPulseMs > 0)
                            await Task.Delay(
                                TimeSpan.FromMilliseconds(options.AccessoryPulseMs),
                                clock,
                                stoppingToken);
                        await session.SendAsync(
                            Z21Commands.SetTurnout(functionAddress, output.Closed, false, true),
                            stoppingToken);
                    }
                    // Records what was commanded. The state below is set to the target without
                    // reading it back.
                    state.Outputs[output.Address] = output.Closed;
                }
                state.State = command.TargetState;
                PublishAccessory(state, command.CommandId, command.ContextId);
            }
            finally { state.Commands.Release(); }
        }
        catch (Exception exception) when (Handled(exception))
        {
            logger.LogWarning(
                "Z21 accessory command failed ({ErrorType})",
                exception.GetType().Name);
            PublishAccessoryFailure(command, FailureReason(exception));
        }
    }

    /// <summary>
    /// Replaces the accessory registry and publishes one snapshot, following the same reuse,
    /// removal and duplicate rules as SynchronizeLocomotivesAsync.
    /// </summary>
    private async Task SynchronizeAccessoriesAsync(
        Z21Session session,
        AccessoryCommand command)
    {
        var next = new Dictionary<Guid, AccessoryState>();
        foreach (var item in command.Accessories)
        {
            if (!Guid.TryParse(item.AccessoryId, out var id))
                throw new ArgumentException("Invalid accessory ID.");
            // An item needs at least one state mapping and every output address between 1 and
            // 2048. A mapping with no outputs still passes this check.
            if (item.StateMappings.Count == 0 ||
                item.StateMappings.SelectMany(value => value.OutputCommands)
                    .Any(output => output.Address is < 1 or > 2048))
                throw new ArgumentException("Invalid Z21 accessory binding.");
            AccessoryState? existing;
            lock (gate) existing = accessories.GetValueOrDefault(id);
            var state = existing ?? new AccessoryState(id, item.Clone());
            state.Definition = item.Clone();
            next[id] = state;
        }
        lock (gate)
        {
            accessoryContext = command.ContextId;
            foreach (var id in accessories.Keys.Where(id => !next.ContainsKey(id)).ToArray())
            {
                accessories[id].Commands.Dispose();
                accessories.Remove(id);
            }
            foreach (var (id, state) in next) accessories[id] = state;
        }
        var snapshot = new AccessoryFullStateSnapshot
        {
            CommandId = command.CommandId,
            ContextId = command.ContextId
        };
        // Refreshes accessories one at a time in dictionary order; a failure stops the snapshot
        // after the registry was replaced.
        foreach (var state in next.Values)
        {
            await RefreshAccessoryAsync(session, state);
            snapshot.Accessories.Add(
                AccessoryObservation(state, command.CommandId, command.ContextId));
        }
        Publish(new AdapterMessage { AccessoryFullStateSnapshot = snapshot });
    }

    /// <summary>
    /// Reads current accessory positions from the central and updates State. The extended path sets
    /// State directly, while the turnout path records outputs and then resolves them.
    /// </summary>
    private async Task RefreshAccessoryAsync(Z21Session session, AccessoryState state)
    {
        if (state.Extended)
        {
            // Each distinct address is queried at address plus 3, matching the send. When several
            // replies are valid the last one wins, and an invalid or out-of-range reply leaves
            // State as it was.
            var logical = state.Definition.StateMappings.SelectMany(
                value => value.OutputCommands).Select(
                value => value.Address).Distinct().ToArray();
            foreach (var address in logical)
            {
                var response = await session.GetExtendedAccessoryAsync(
                    address + 3,
                    stoppingToken);
                if (response.Valid &&
                    response.State < state.Definition.AllowedStates.Count)
                    state.State = state.Definition.AllowedStates[response.State];
            }
            return;
        }

        foreach (var address in state.Definition.StateMappings.SelectMany(
                     value => value.OutputCommands)
                 .Select(value => value.Address)
                 .Distinct())
        {
            // Queries zero-based addresses. Output2 is stored as true and Output1 as false, and
            // any other position leaves the recorded value unchanged.
            var turnout = await session.GetTurnoutAsync(address - 1, stoppingToken);
            if (turnout.Position is Z21TurnoutPosition.Output1 or
                Z21TurnoutPosition.Output2)
                state.Outputs[address] =
                    turnout.Position == Z21TurnoutPosition.Output2;
        }
        ResolveAccessoryState(state);
    }

    /// <summary>
    /// Sends a track-power or stop-all command, then publishes the refreshed system state tagged
    /// with the command ids. Failures are logged and publish nothing.
    /// </summary>
    private async Task ExecuteSystemAsync(DigitalSystemCommand command)
    {
        if (!Guid.TryParse(command.CommandId, out _) ||
            !Guid.TryParse(command.ContextId, out _)) return;
        try
        {
            var session = RequireSession();
            lock (gate) systemContext = command.ContextId;
            // EmergencyIdle maps to stop-all. Other kinds throw ArgumentOutOfRangeException, which
            // Handled accepts as an ArgumentException.
            if (command.Kind != DigitalSystemCommandKind.RequestDigitalSystemState)
                await session.SendAsync(command.Kind switch
                {
                    DigitalSystemCommandKind.TrackPowerOn => Z21Commands.SetTrackPower(true),
                    DigitalSystemCommandKind.TrackPowerOff => Z21Commands.SetTrackPower(false),
                    DigitalSystemCommandKind.EmergencyIdle => Z21Commands.EmergencyStopAll(),
                    _ => throw new ArgumentOutOfRangeException(nameof(command.Kind))
                }, stoppingToken);
            PublishSystem(
                await session.RefreshSystemAsync(stoppingToken),
                command.CommandId,
                command.ContextId);
        }
        catch (Exception exception) when (Handled(exception))
        {
            logger.LogWarning(
                "Z21 system command failed ({ErrorType})",
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// Runs only the TestConnection operation. A result is published on success and on handled
    /// failure, and it echoes OperationId even when that is not a GUID.
    /// </summary>
    private async Task ExecuteOperationAsync(AdapterOperationRequest request)
    {
        var result = new AdapterOperationResult { OperationId = request.OperationId };
        try
        {
            if (!Guid.TryParse(request.OperationId, out _) ||
                request.Kind != AdapterOperationKind.TestConnection ||
                string.IsNullOrWhiteSpace(request.TargetHost) ||
                request.TargetPort is < 1 or > 65535)
                throw new ArgumentException("Unsupported or invalid Z21 adapter operation.");
            var probe = await connection.TestConnectionAsync(
                request.TargetHost,
                request.TargetPort,
                stoppingToken);
            // The connection test reports a fixed protocol string together with firmware, hardware
            // type and central state from the probe.
            result.ConnectionTest = new AdapterConnectionTestResult
            {
                Connected = true,
                ProtocolVersion = "1.13",
                ApplicationVersion = probe.Firmware.ToString(),
                HardwareVersion = probe.HardwareInfo.HardwareType.ToString(),
                Status = probe.SystemState.CentralState.ToString()
            };
            result.Success = true;
        }
        catch (Exception exception) when (Handled(exception))
        {
            result.Success = false;
            result.Error = exception.Message;
        }
        Publish(new AdapterMessage { AdapterOperationResult = result });
    }

    /// <summary>
    /// Fire-and-forget with an observer attached, so a faulted task is logged rather than left
    /// unobserved.
    /// </summary>
    private void Run(Task task) => _ = ObserveAsync(task);

    /// <summary>
    /// Cancellation caused by shutdown is swallowed silently; any other exception, including
    /// cancellation without shutdown, is logged by type name.
    /// </summary>
    private async Task ObserveAsync(Task task)
    {
        try { await task; }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            logger.LogWarning(
                "Z21 background operation failed ({ErrorType})",
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// Re-reads every known locomotive and accessory on a new session, one at a time, publishing
    /// each with an empty command id and the current context. It then asks for feedback data.
    /// </summary>
    private async Task ResynchronizeKnownStateAsync(Z21Session session)
    {
        LocomotiveState[] locomotiveSnapshot;
        AccessoryState[] accessorySnapshot;
        // The lists are copied under the lock so the awaits below run without holding it; items
        // removed meanwhile are still refreshed.
        lock (gate)
        {
            locomotiveSnapshot = locomotives.Values.ToArray();
            accessorySnapshot = accessories.Values.ToArray();
        }
        foreach (var state in locomotiveSnapshot)
        {
            var info = await session.GetLocomotiveAsync(state.Definition.DigitalAddress, stoppingToken);
            state.Observed = info;
            PublishLocomotive(state, info, "", CurrentLocomotiveContext());
        }
        foreach (var state in accessorySnapshot)
        {
            await RefreshAccessoryAsync(session, state);
            PublishAccessory(state, "", CurrentAccessoryContext());
        }
        // Requests both R-Bus groups in one combined send. The replies arrive as Z21RBusFeedback
        // through MessageReceived.
        await session.SendCombinedAsync([
            Z21Commands.GetRBusData(0),
            Z21Commands.GetRBusData(1)
        ], stoppingToken);
        // CAN detectors are queried only when the option is enabled and the session reports CAN
        // feedback support.
        if (options.EnableCanFeedback &&
            Z21Capabilities.Detect(session).CanFeedback)
            await session.SendAsync(
                Z21Commands.GetCanDetectors(0xD000),
                stoppingToken);
    }

    /// <summary>
    /// Dispatches unsolicited session messages by runtime type; types not listed are ignored. A
    /// locomotive report updates every bound locomotive sharing its address.
    /// </summary>
    private void MessageReceived(IZ21Message message)
    {
        switch (message)
        {
            case Z21LocomotiveInfo info:
            {
                foreach (var state in LocomotivesAt(info.Address))
                {
                    state.Observed = info;
                    PublishLocomotive(state, info, "", CurrentLocomotiveContext());
                }
                break;
            }
            case Z21TurnoutInfo turnout: ApplyTurnout(turnout); break;
            case Z21ExtendedAccessoryInfo extended: ApplyExtendedAccessory(extended); break;
            case Z21SystemStateMessage system:
                PublishSystem(system, "", CurrentSystemContext());
                break;
            // These messages carry no full state object, so the session's cached SystemState is
            // republished instead.
            case Z21TrackPowerMessage:
            case Z21EmergencyStopMessage:
            case Z21ProgrammingModeMessage:
            case Z21ShortCircuitMessage:
            case Z21SystemStatusMessage:
                PublishLatestSystemState();
                break;
            case Z21RBusFeedback rbus: PublishRBus(rbus); break;
            case Z21RailComData railCom: PublishRailCom(railCom); break;
            case Z21LocoNetDetectorData loco: PublishLocoNetDetector(loco); break;
            case Z21CanDetectorData can: PublishCanDetector(can); break;
        }
    }

    private void PublishLatestSystemState()
    {
        if (connection.Current is not { } session) return;
        PublishSystem(session.SystemState, "", CurrentSystemContext());
    }

    /// <summary>
    /// Updates non-extended accessories that use the reported output. The zero-based
    /// FunctionAddress is shifted to match the configured addresses, so FunctionAddress 4 matches
    /// address 5.
    /// </summary>
    private void ApplyTurnout(Z21TurnoutInfo turnout)
    {
        if (turnout.Position is not (Z21TurnoutPosition.Output1 or Z21TurnoutPosition.Output2))
            return;
        AccessoryState[] changed;
        lock (gate)
        {
            changed = accessories.Values.Where(value =>
                !value.Extended &&
                value.Definition.StateMappings
                    .SelectMany(mapping => mapping.OutputCommands)
                    .Any(output => output.Address == turnout.FunctionAddress + 1))
                .ToArray();
        }
        foreach (var state in changed)
        {
            state.Outputs[turnout.FunctionAddress + 1] = turnout.Position == Z21TurnoutPosition.Output2;
            ResolveAccessoryState(state);
            PublishAccessory(state, "", CurrentAccessoryContext());
        }
    }

    /// <summary>
    /// Matches extended accessories whose configured address plus 3 equals the raw address. A state
    /// index outside AllowedStates becomes "unknown".
    /// </summary>
    private void ApplyExtendedAccessory(Z21ExtendedAccessoryInfo extended)
    {
        if (!extended.Valid) return;
        AccessoryState[] changed;
        lock (gate)
        {
            changed = accessories.Values.Where(value =>
                value.Extended &&
                value.Definition.StateMappings
                    .SelectMany(mapping => mapping.OutputCommands)
                    .Any(output => output.Address + 3 == extended.RawAddress))
                .ToArray();
        }
        foreach (var state in changed)
        {
            state.State = extended.State < state.Definition.AllowedStates.Count
                ? state.Definition.AllowedStates[extended.State]
                : "unknown";
            PublishAccessory(state, "", CurrentAccessoryContext());
        }
    }

    /// <summary>
    /// Picks the first mapping whose outputs all match the recorded values, else "unknown".
    /// Example: outputs {5: true, 6: false} match a mapping with 5 closed and 6 not closed. A
    /// mapping with no outputs matches whenever it is reached.
    /// </summary>
    private static void ResolveAccessoryState(AccessoryState state)
    {
        var match = state.Definition.StateMappings.FirstOrDefault(mapping =>
            mapping.OutputCommands.All(output =>
                state.Outputs.TryGetValue(output.Address, out var value) &&
                value == output.Closed));
        state.State = match?.State ?? "unknown";
    }

    /// <summary>
    /// Must run under gate; only SynchronizeLocomotivesAsync calls it, after the registry changes.
    /// </summary>
    private void ReindexLocomotives()
    {
        locomotivesByAddress.Clear();
        foreach (var state in locomotives.Values)
        {
            var address = state.Definition.DigitalAddress;
            if (!locomotivesByAddress.TryGetValue(address, out var values))
                locomotivesByAddress[address] = values = [];
            values.Add(state);
        }
    }

    /// <summary>
    /// Returns a copy so callers can iterate and publish outside the lock.
    /// </summary>
    private LocomotiveState[] LocomotivesAt(int address)
    {
        lock (gate)
            return locomotivesByAddress.GetValueOrDefault(address)?.ToArray() ?? [];
    }

    /// <summary>
    /// On a false return state is null despite the non-nullable type, so callers must check the
    /// result first.
    /// </summary>
    private bool TryLocomotive(Guid id, out LocomotiveState state)
    { lock (gate) return locomotives.TryGetValue(id, out state!); }

    private bool TryAccessory(Guid id, out AccessoryState state)
    { lock (gate) return accessories.TryGetValue(id, out state!); }

    private string CurrentLocomotiveContext()
    { lock (gate) return locomotiveContext; }

    private string CurrentAccessoryContext()
    { lock (gate) return accessoryContext; }

    private string CurrentSystemContext()
    { lock (gate) return systemContext; }

    /// <summary>
    /// Always sets a mode, even for a definition it rejects; the return value reports validity.
    /// Examples: " MM " with 28 steps gives Motorola28, DCC with 0 steps gives Dcc128, and Motorola
    /// with address 300 returns false.
    /// </summary>
    private static bool TrySpeedMode(
        LocomotiveDefinition definition,
        out Z21SpeedStepMode mode)
    {
        var protocol = definition.DecoderProtocol.Trim().ToLowerInvariant();
        mode = (protocol, definition.SpeedSteps) switch
        {
            ("dcc", 14) => Z21SpeedStepMode.Dcc14,
            ("dcc", 27 or 28) => Z21SpeedStepMode.Dcc28,
            ("dcc", 0 or 128) => Z21SpeedStepMode.Dcc128,
            ("motorola" or "mm", 14 or 0) => Z21SpeedStepMode.Motorola14,
            ("motorola" or "mm", 27 or 28) => Z21SpeedStepMode.Motorola28,
            _ => Z21SpeedStepMode.Dcc128
        };
        return definition.DigitalAddress >= 1 &&
            definition.DigitalAddress <= 9999 &&
            protocol is "dcc" or "motorola" or "mm" &&
            (protocol is not ("motorola" or "mm") ||
                definition.DigitalAddress < 256) &&
            definition.SpeedSteps is 0 or 14 or 27 or 28 or 128;
    }

    /// <summary>
    /// Any session that is not Online raises IOException, which callers report as
    /// z21-command-failed.
    /// </summary>
    private Z21Session RequireSession() =>
        connection.Current is { Health: Z21SessionHealth.Online } session
            ? session
            : throw new IOException("Z21 is not online.");

    /// <summary>
    /// Exception filter for the command handlers. Types not listed, including
    /// OperationCanceledException, pass through to ObserveAsync. Subclasses match too, so
    /// ArgumentOutOfRangeException counts as ArgumentException.
    /// </summary>
    private static bool Handled(Exception exception) =>
        exception is IOException or System.Net.Sockets.SocketException or TimeoutException
            or Z21ProtocolException or InvalidOperationException or ArgumentException
            or NotSupportedException;

    /// <summary>
    /// The first matching arm wins. IOException, SocketException, InvalidOperationException and
    /// Z21ProtocolException all fall through to z21-command-failed.
    /// </summary>
    private static string FailureReason(Exception exception) => exception switch
    {
        NotSupportedException => "unsupported-capability",
        TimeoutException => "z21-timeout",
        ArgumentException => "invalid-binding",
        _ => "z21-command-failed"
    };

    /// <summary>
    /// A null session is reported as Connecting. Reason is empty when online and otherwise "z21-"
    /// plus the lowercased health name, such as "z21-connecting".
    /// </summary>
    private void PublishHardware(Z21Session? session)
    {
        var health = session?.Health ?? Z21SessionHealth.Connecting;
        Publish(new AdapterMessage
        {
            HardwareConnectionChanged = new HardwareConnectionObservation
            {
                Available = health == Z21SessionHealth.Online,
                Reason = health == Z21SessionHealth.Online ? "" :
                    "z21-" + health.ToString().ToLowerInvariant(),
                State = health.ToString().ToLowerInvariant(),
                Endpoint = $"{connection.Host}:{connection.Port}/udp",
                ProtocolVersion = "1.13",
                ApplicationVersion = session?.Firmware.ToString() ?? "",
                HardwareVersion = session is null ? "" :
                    $"{session.HardwareInfo.HardwareType} (0x{session.HardwareInfo.RawHardwareType:X8})",
                TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds()
            }
        });
    }

    private void PublishLocomotive(
        LocomotiveState state,
        Z21LocomotiveInfo info,
        string commandId,
        string contextId)
    {
        Publish(new AdapterMessage
        {
            LocomotiveStateChanged = Observation(state, info, commandId, contextId)
        });
    }

    /// <summary>
    /// Builds a locomotive observation and consumes one revision. Only functions listed in the
    /// definition appear: an observed value first, then a commanded one, otherwise confidence
    /// "unknown" with no value.
    /// </summary>
    private LocomotiveObservation Observation(
        LocomotiveState state,
        Z21LocomotiveInfo info,
        string commandId,
        string contextId)
    {
        var observation = new LocomotiveObservation
        {
            LocomotiveId = state.Id.ToString(),
            Revision = ++state.Revision,
            Speed = info.NormalizedSpeed,
            Direction = info.Direction == Z21Direction.Forward
                ? LocomotiveDirection.Forward : LocomotiveDirection.Reverse,
            EmergencyStopped = info.StopKind == Z21StopKind.Emergency,
            Busy = info.Busy,
            CommandId = commandId,
            ContextId = contextId
        };
        foreach (var number in state.Definition.FunctionNumbers)
            if (info.Functions.TryGetValue(number, out var value))
            {
                observation.Functions[number] = value;
                observation.FunctionConfidence[number] = "observed";
            }
            else if (state.CommandedHighFunctions.TryGetValue(number, out var commanded))
            {
                observation.Functions[number] = commanded;
                observation.FunctionConfidence[number] = "commanded-only";
            }
            else
                observation.FunctionConfidence[number] = "unknown";
        return observation;
    }

    private void PublishLocomotiveFailure(LocomotiveCommand command, string reason)
    {
        Publish(new AdapterMessage
        {
            LocomotiveCommandFailed = new LocomotiveCommandFailed
            {
                LocomotiveId = command.LocomotiveId,
                CommandId = command.CommandId,
                ContextId = command.ContextId,
                Reason = reason
            }
        });
    }

    private void PublishAccessory(
        AccessoryState state,
        string commandId,
        string contextId)
    {
        Publish(new AdapterMessage
        {
            AccessoryStateChanged = AccessoryObservation(state, commandId, contextId)
        });
    }

    /// <summary>
    /// Building an observation increments the accessory's revision, so each snapshot entry and each
    /// change message gets a new number.
    /// </summary>
    private AccessoryObservation AccessoryObservation(
        AccessoryState state,
        string commandId,
        string contextId) =>
        new()
        {
            AccessoryId = state.Id.ToString(),
            Revision = ++state.Revision,
            ObservedState = state.State,
            CommandId = commandId,
            ContextId = contextId,
            TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
            ObservationSource = "z21"
        };

    private void PublishAccessoryFailure(AccessoryCommand command, string reason)
    {
        Publish(new AdapterMessage
        {
            AccessoryCommandFailed = new AccessoryCommandFailed
            {
                AccessoryId = command.AccessoryId,
                CommandId = command.CommandId,
                ContextId = command.ContextId,
                Reason = reason
            }
        });
    }

    /// <summary>
    /// Collapses the central-state flags into one value with a fixed priority: short circuit, then
    /// programming mode, then emergency stop, then track voltage off, otherwise power on.
    /// </summary>
    private void PublishSystem(
        Z21SystemStateMessage state,
        string commandId,
        string contextId)
    {
        var value = state.CentralState.HasFlag(Z21CentralState.ShortCircuit)
            ? DigitalSystemState.DigitalSystemShortCircuit : state.CentralState.HasFlag(Z21CentralState.ProgrammingMode)
                ? DigitalSystemState.DigitalSystemProgrammingMode : state.CentralState.HasFlag(Z21CentralState.EmergencyStop)
                    ? DigitalSystemState.DigitalSystemEmergencyIdle
                    : state.CentralState.HasFlag(Z21CentralState.TrackVoltageOff)
                        ? DigitalSystemState.DigitalSystemTrackPowerOff : DigitalSystemState.DigitalSystemTrackPowerOn;
        Publish(new AdapterMessage
        {
            DigitalSystemStateChanged = new DigitalSystemObservation
            {
                State = value,
                CommandId = commandId,
                ContextId = contextId,
                Revision = Interlocked.Increment(ref systemRevision),
                TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds()
            }
        });
    }

    /// <summary>
    /// Publishes one feedback message per bit, 8 ports for each module. Example: group 1, module
    /// index 2 gives "rbus:13", and bit 3 set in that byte marks port 3 occupied.
    /// </summary>
    private void PublishRBus(Z21RBusFeedback value)
    {
        for (var moduleIndex = 0; moduleIndex < value.ModuleStates.Length; moduleIndex++)
            for (var bit = 0; bit < 8; bit++)
                PublishFeedback(
                    $"rbus:{value.GroupIndex * 10 + moduleIndex + 1}",
                    bit,
                    (value.ModuleStates[moduleIndex] & (1 << bit)) != 0);
    }

    /// <summary>
    /// An address of 0 is skipped. Otherwise the address is published as an occupied port of the
    /// global RailCom module.
    /// </summary>
    private void PublishRailCom(Z21RailComData value)
    {
        if (value.LocomotiveAddress == 0) return;
        PublishFeedback("railcom:global", value.LocomotiveAddress, true, new RailComObservation
        {
            Port = 0, Address = value.LocomotiveAddress, Direction = "unknown"
        });
    }

    /// <summary>
    /// Occupancy comes from the type code: types 0x01 and 0x11 use the first information byte, 0x02
    /// is occupied, and the rest are free. Addresses are little-endian, so bytes 0x34, 0x12 give
    /// 4660.
    /// </summary>
    private void PublishLocoNetDetector(Z21LocoNetDetectorData value)
    {
        var occupied = value.Type switch
        {
            0x01 or 0x11 => value.Information.FirstOrDefault() != 0,
            0x02 => true,
            0x03 => false,
            _ => false
        };
        RailComObservation? railCom = null;
        if (value.Type is 0x02 or 0x03 && value.Information.Length >= 2)
            railCom = new RailComObservation
            {
                Port = 0,
                Address = value.Information[0] | (value.Information[1] << 8),
                Direction = "unknown"
            };
        else if (value.Type == 0x10 && value.Information.Length >= 3)
            railCom = new RailComObservation
            {
                Port = 0,
                Address = value.Information[0] | (value.Information[1] << 8),
                Direction = (value.Information[2] & 0x40) == 0
                    ? "unknown"
                    : (value.Information[2] & 0x20) == 0 ? "forward" : "reverse"
            };
        PublishFeedback($"loconet:{value.FeedbackAddress}", 0, occupied, railCom);
    }

    /// <summary>
    /// The module reference is the network id in four hex digits plus the module address. Types
    /// other than 0x01 and 0x11 to 0x1F publish nothing.
    /// </summary>
    private void PublishCanDetector(Z21CanDetectorData value)
    {
        var module = $"can:{value.NetworkId:X4}:{value.ModuleAddress}";
        if (value.Type == 0x01)
        {
            var occupied = (value.Value1 & 0x1000) != 0;
            PublishFeedback(module, value.Port, occupied);
            return;
        }
        if (value.Type is >= 0x11 and <= 0x1F)
        {
            // Uses Value1 unless it is zero. Example: raw 0x8123 gives address 0x123 (291) and
            // forward, since bit 0x8000 is set and 0x4000 is clear; an address of zero is skipped.
            var raw = value.Value1 != 0 ? value.Value1 : value.Value2;
            if ((raw & 0x3FFF) == 0) return;
            var direction = (raw & 0x8000) == 0
                ? "unknown"
                : (raw & 0x4000) == 0 ? "forward" : "reverse";
            PublishFeedback(module, value.Port, true, new RailComObservation
            {
                Port = unchecked((int)value.Port),
                Address = raw & 0x3FFF,
                Direction = direction
            });
        }
    }

    /// <summary>
    /// Every feedback source shares one revision counter, so revisions are ordered across R-Bus,
    /// LocoNet, CAN and RailCom messages.
    /// </summary>
    private void PublishFeedback(
        string module,
        int port,
        bool occupied,
        RailComObservation? railCom = null)
    {
        var value = new FeedbackObservation
        {
            ModuleReference = module,
            Port = port,
            Occupied = occupied,
            TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
            Revision = Interlocked.Increment(ref feedbackRevision)
        };
        if (railCom is not null) value.Railcom = railCom;
        Publish(new AdapterMessage { FeedbackStateChanged = value });
    }

    /// <summary>
    /// Every outgoing message passes through here and is stamped with protocol version 1. The sink
    /// is read under the lock but invoked outside it, so client code never runs while gate is held.
    /// </summary>
    private void Publish(AdapterMessage message)
    {
        message.ProtocolVersion = 1u;
        Action<AdapterMessage>? output;
        lock (gate) output = emit;
        output?.Invoke(message);
    }
}
