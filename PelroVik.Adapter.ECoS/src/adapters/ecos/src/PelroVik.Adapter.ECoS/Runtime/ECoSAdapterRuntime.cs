/*
 * Connects adapter commands to an ECoS command station session and turns session state into
 * adapter messages, which go out through one output callback. Commands arrive through the Handle
 * overloads and run as tasks that are not awaited. Locomotive commands pass through per-locomotive
 * queues that keep only the newest speed and drop work overtaken by a stop or by a context change.
 * Accessory commands run one at a time, and system commands switch track power. Full-state
 * requests carry the configuration that rebuilds the Guid-to-ECoS bindings. Session replacement
 * and session events publish hardware, system, locomotive, accessory and feedback observations,
 * each stamped with a revision counter; shared dictionaries, flags and the callback are accessed
 * under one lock object.
 */
using PelroVik.Adapter.Core;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Protocol.ECoS;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PelroVik.Adapter.ECoS;

public sealed partial class ECoSAdapterRuntime :
    IAdapterCommandHandler,
    IAdapterAccessoryCommandHandler,
    IAdapterSystemCommandHandler,
    IAdapterOperationHandler
{
    private readonly ECoSConnectionService connection;
    /// <summary>
    /// Guards the binding maps, reported accessory states, revision maps, contexts, locomotive
    /// queues, the output callback, the subscribed session and the switching flag.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, LocomotiveBinding> locomotives = [];
    private readonly Dictionary<Guid, AccessoryBinding> accessories = [];
    private readonly SemaphoreSlim accessoryCommands = new(1, 1);
    /// <summary>
    /// Last accessory state sent for each accessory. PublishChangedAccessories compares against it
    /// so that only accessories whose derived state differs are published again.
    /// </summary>
    private readonly Dictionary<Guid, string> reportedAccessoryStates = [];
    private readonly ECoSDiagnostics diagnostics;
    private readonly TimeProvider clock;
    private readonly ILogger<ECoSAdapterRuntime> logger;
    private readonly CancellationToken stoppingToken;
    /// <summary>
    /// Set while an accessory command is writing its ports, so that session accessory events do not
    /// publish the half-switched port combinations in between.
    /// </summary>
    private bool switchingAccessory;
    private long systemRevision;
    private long feedbackRevision;
    private readonly Dictionary<Guid, long> locomotiveRevisions = [];
    private readonly Dictionary<Guid, long> accessoryRevisions = [];
    /// <summary>
    /// Most recent non-blank context id per scope. Results are published only while a command's
    /// context is still current, and unsolicited observations are tagged with it.
    /// </summary>
    private readonly Dictionary<ControlScope, string> contexts = [];
    /// <summary>
    /// Keyed by the raw LocomotiveId string from the command, not the parsed Guid, so ids that fail
    /// to parse still get a queue.
    /// </summary>
    private readonly Dictionary<string, LocomotiveQueue> locomotiveQueues = [];
    private Action<AdapterMessage>? emit;
    private ECoSSession? subscribed;

    public ECoSAdapterRuntime(
        ECoSConnectionService connection,
        ECoSDiagnostics diagnostics,
        TimeProvider clock,
        ILogger<ECoSAdapterRuntime> logger,
        IHostApplicationLifetime lifetime)
    {
        this.connection = connection;
        this.diagnostics = diagnostics;
        this.clock = clock;
        this.logger = logger;
        // Shutdown cancels pending ECoS calls and queue waits through this token. HandleError
        // treats the resulting cancellations as handled.
        stoppingToken = lifetime.ApplicationStopping;
        // Session replacement is pushed from the connection service. SessionChanged moves the
        // event subscription to the new session and republishes the state.
        connection.SessionChanged += SessionChanged;
    }

    /// <summary>
    /// Installs the output callback. Initial state is published only when no callback was set
    /// before, that is on the first call or after Disconnected cleared it.
    /// </summary>
    public void Connected(Action<AdapterMessage> output)
    {
        bool first;
        lock (gate)
        {
            first = emit is null;
            emit = output;
        }

        // When a session is online, the consumer gets a full picture: an online hardware message,
        // the system power state and a feedback snapshot of every module.
        if (first && connection.Current is { } session)
        {
            PublishHardware(session, "");
            PublishSystem(session.SystemState, "");
            PublishFeedbackSnapshot(session.FeedbackModules.Values);
            return;
        }

        // With no session, only an offline hardware message is sent, carrying the connection's
        // last error or a fixed fallback reason.
        if (first) PublishHardware(null, connection.LastError ?? "ecos-tcp-disconnected");
    }

    public void Disconnected()
    {
        // Clearing the callback makes Publish drop messages and lets the next Connected call
        // republish the initial state.
        lock (gate) emit = null;
    }

    /// <summary>
    /// Locomotive commands go through the scheduler. The other three start their work as a task
    /// that is not awaited, so Handle returns before the ECoS call completes.
    /// </summary>
    public void Handle(LocomotiveCommand command) => ScheduleLocomotive(command);
    public void Handle(AccessoryCommand command) => ExecuteAccessoryAsync(command);
    public void Handle(DigitalSystemCommand command) => ExecuteSystemAsync(command);
    public void Handle(AdapterOperationRequest request) => ExecuteOperationAsync(request);

    private void SessionChanged(ECoSSession? session)
    {
        // The handler moves from the old session to the new one under the lock, so events raised
        // by a replaced session stop reaching SessionStateChanged.
        lock (gate)
        {
            if (subscribed is not null) subscribed.StateChanged -= SessionStateChanged;
            subscribed = session;
            if (subscribed is not null) subscribed.StateChanged += SessionStateChanged;
        }

        // An online hardware message has an empty reason. A null session reports offline with the
        // last connection error or the fixed fallback.
        PublishHardware(session, session is null ? connection.LastError ?? "ecos-tcp-disconnected" : "");
        if (session is null) return;
        PublishSystem(session.SystemState, "");
        PublishFeedbackSnapshot(session.FeedbackModules.Values);
    }

    private async Task ExecuteLocomotiveAsync(LocomotiveCommand command)
    {
        try
        {
            // Recorded before RequireSession, so even a command that fails for lack of a session
            // becomes the current locomotive context.
            RememberContext(ControlScope.Locomotive, command.ContextId);
            var session = RequireSession();
            if (command.Kind == LocomotiveCommandKind.RequestFullState)
            {
                // A full-state request carries the locomotive definitions. Bindings are rebuilt
                // first, and the snapshot holds only bound locomotives whose ECoS object is
                // present in the session.
                ConfigureLocomotives(session, command.Locomotives);
                var snapshot = new FullStateSnapshot { CommandId = command.CommandId, ContextId = command.ContextId };
                foreach (var item in SnapshotLocomotiveBindings())
                {
                    if (session.Locomotives.TryGetValue(item.ObjectId, out var observed))
                        snapshot.Locomotives.Add(Observation(item, observed, command.CommandId, command.ContextId));
                }

                Publish(new AdapterMessage { ProtocolVersion = 1, FullStateSnapshot = snapshot });
                return;
            }

            // Stopping all locomotives is done by switching track power off and then refreshing
            // the system state, which is published with this command's id.
            if (command.Kind == LocomotiveCommandKind.EmergencyStopAll)
            {
                await session.SetSystemPowerAsync(false, stoppingToken);
                await session.RefreshSystemAsync(stoppingToken);
                PublishSystem(session.SystemState, command.CommandId);
                return;
            }
            // Unparseable ids and locomotives without a binding are dropped without a failure
            // message.
            if (!Guid.TryParse(command.LocomotiveId, out var id) || !TryLocomotive(id, out var binding)) return;

            switch (command.Kind)
            {
                case LocomotiveCommandKind.SetLocomotiveSpeed:
                    await session.SetSpeedAsync(binding.ObjectId, command.NormalizedSpeed, stoppingToken);
                    break;
                case LocomotiveCommandKind.SetLocomotiveDirection:
                    await session.SetDirectionAsync(binding.ObjectId, command.Direction == LocomotiveDirection.Reverse, stoppingToken);
                    break;
                case LocomotiveCommandKind.SetLocomotiveFunction:
                    await session.SetFunctionAsync(binding.ObjectId, command.FunctionNumber, command.FunctionOn, stoppingToken);
                    break;
                case LocomotiveCommandKind.StopLocomotive:
                    await session.StopLocomotiveAsync(binding.ObjectId, stoppingToken);
                    break;
                case LocomotiveCommandKind.EmergencyStopLocomotive:
                    await session.EmergencyStopAsync(binding.ObjectId, stoppingToken);
                    break;
                case LocomotiveCommandKind.EmergencyStopAll:
                    return;
                case LocomotiveCommandKind.RequestLocomotiveState:
                    break;
                default:
                    return;
            }

            // After the action the locomotive state is read back. A function command refreshes
            // only its own function number, a state request passes null, and every other kind
            // passes an empty list.
            var state = await session.RefreshLocomotiveAsync(
                binding.ObjectId,
                stoppingToken,
                command.Kind switch
                {
                    LocomotiveCommandKind.SetLocomotiveFunction => [command.FunctionNumber],
                    LocomotiveCommandKind.RequestLocomotiveState => null,
                    _ => []
                });
            // The refreshed state is published only if the session was not replaced during the
            // awaits and no newer locomotive context has arrived, so stale results are not
            // attributed to a new context.
            if (state is not null && ReferenceEquals(connection.Current, session) &&
                CurrentContext(ControlScope.Locomotive) == command.ContextId)
                PublishLocomotive(binding, state, command.CommandId, command.ContextId);
        }
        catch (ECoSControlConflictException exception)
        {
            // Control conflicts are logged and reported with their own reason. Other exceptions
            // reach the generic failure only when HandleError accepts their type; the rest leave
            // the task unhandled.
            HandleError(exception, "locomotive");
            PublishLocomotiveFailure(command, "control-conflict");
        }
        catch (Exception exception) when (HandleError(exception, "locomotive"))
        {
            PublishLocomotiveFailure(command, "ecos-command-failed");
        }
    }

    /// <summary>
    /// Builds the complete binding map from the definitions and then swaps it in, so locomotives
    /// missing from the definitions lose their binding.
    /// </summary>
    private void ConfigureLocomotives(ECoSSession session, IEnumerable<LocomotiveDefinition> definitions)
    {
        var next = new Dictionary<Guid, LocomotiveBinding>();
        foreach (var definition in definitions)
        {
            if (!Guid.TryParse(definition.LocomotiveId, out var id)) continue;
            ECoSLocomotive? match = null;
            // An ExternalReference that parses as an ECoS object id is used only if that object
            // still has the defined address and a decoder protocol equal to the definition's,
            // ignoring case. Otherwise a warning is logged and the search below runs.
            if (ushort.TryParse(definition.ExternalReference, out var objectId) &&
                session.Locomotives.TryGetValue(objectId, out var bound))
            {
                var boundDecoder = ECoSDecoderProtocolCodec.Decode(bound.Protocol);
                if (bound.Address == definition.DigitalAddress && boundDecoder.ObraLinProtocol.Equals(definition.DecoderProtocol, StringComparison.OrdinalIgnoreCase))
                    match = bound;
                else
                    logger.LogWarning("ECoS binding invalid for locomotive {LocomotiveId}: object {ObjectId} identity changed", id, objectId);
            }
            if (match is null)
            {
                // Fallback search by address and protocol over every session locomotive. The
                // locomotive is bound only when exactly one object matches; zero or several
                // matches leave it unbound.
                var matches = session.Locomotives.Values.Where(value => value.Address == definition.DigitalAddress &&
                    ECoSDecoderProtocolCodec.Decode(value.Protocol).ObraLinProtocol.Equals(definition.DecoderProtocol, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (matches.Length == 1) match = matches[0];
            }
            // Function numbers are deduplicated and sorted, for example 3, 1, 3 becomes 1, 3. A
            // repeated LocomotiveId keeps the later definition.
            if (match is not null) next[id] = new LocomotiveBinding(id, match.ObjectId, definition.FunctionNumbers.Distinct().Order().ToArray());
        }
        lock (gate)
        {
            locomotives.Clear();
            foreach (var pair in next) locomotives.Add(pair.Key, pair.Value);
        }
    }

    private async Task ExecuteAccessoryAsync(AccessoryCommand command)
    {
        // The semaphore allows one accessory command at a time, so the port writes of two commands
        // never interleave.
        await accessoryCommands.WaitAsync(stoppingToken);
        try
        {
            RememberContext(ControlScope.Accessory, command.ContextId);
            var session = RequireSession();
            if (command.Kind == AccessoryCommandKind.RequestAccessoryFullState)
            {
                // A full-state request replaces the accessory bindings. Every bound accessory then
                // gets its current derived state, and each one is also recorded as reported.
                ConfigureAccessories(command.Accessories);
                var snapshot = new AccessoryFullStateSnapshot { CommandId = command.CommandId, ContextId = command.ContextId };
                foreach (var item in SnapshotAccessoryBindings())
                {
                    var state = AccessoryState(session, item);
                    snapshot.Accessories.Add(NewAccessoryObservation(item.Id, state, command.CommandId, command.ContextId));
                }

                Publish(new AdapterMessage { ProtocolVersion = 1, AccessoryFullStateSnapshot = snapshot });
                return;
            }
            if (!Guid.TryParse(command.AccessoryId, out var id) || !TryAccessory(id, out var binding)) return;
            if (command.Kind == AccessoryCommandKind.RequestAccessoryState)
            {
                var current = AccessoryState(session, binding);
                PublishAccessory(binding.Id, current, command.CommandId, command.ContextId);
                return;
            }

            // Uses the first mapping whose state equals the target. A target with no mapping fails
            // with unsupported-state before any port is written.
            var mapping = binding.Mappings.FirstOrDefault(value => value.State == command.TargetState);
            if (mapping is null)
            {
                PublishAccessoryFailure(command, "unsupported-state");
                return;
            }

            // Suppresses event-driven accessory publishing until the finally block, while the
            // active outputs are written in mapping order.
            lock (gate) switchingAccessory = true;
            foreach (var output in mapping.OutputCommands.Where(output => output.Active))
                await session.SetAccessoryPortAsync(binding.Protocol, output.Address, output.Closed, stoppingToken);
            // The resulting state is published with the command id only if the session was not
            // replaced during the writes.
            if (ReferenceEquals(connection.Current, session))
                PublishAccessory(binding.Id, AccessoryState(session, binding), command.CommandId, command.ContextId);
        }
        catch (ECoSControlConflictException)
        {
            PublishAccessoryFailure(command, "control-conflict");
        }
        catch (Exception exception) when (HandleError(exception, "accessory"))
        {
            PublishAccessoryFailure(command, "ecos-command-failed");
        }
        finally
        {
            // Clearing the flag and then diffing publishes any accessory changes that were
            // suppressed during the switch, whatever the outcome. The semaphore is released last,
            // so the next command starts after this diff.
            lock (gate) switchingAccessory = false;
            if (connection.Current is { } session) PublishChangedAccessories(session);
            accessoryCommands.Release();
        }
    }

    private void ConfigureAccessories(IEnumerable<AccessoryDefinition> definitions)
    {
        var next = new Dictionary<Guid, AccessoryBinding>();
        foreach (var definition in definitions)
        {
            if (!Guid.TryParse(definition.AccessoryId, out var id)) continue;
            // Allowed states and mappings are copied into new arrays when the binding is created.
            // A repeated AccessoryId keeps the later definition.
            next[id] = new AccessoryBinding(id, definition.DecoderProtocol, [.. definition.AllowedStates], [.. definition.StateMappings]);
        }
        lock (gate)
        {
            accessories.Clear();
            foreach (var pair in next) accessories.Add(pair.Key, pair.Value);
            // Drops last-reported states of accessories that are no longer defined, so the map
            // follows the current configuration.
            foreach (var id in reportedAccessoryStates.Keys.Where(id => !next.ContainsKey(id)).ToArray())
                reportedAccessoryStates.Remove(id);
        }
    }

    private async Task ExecuteSystemAsync(DigitalSystemCommand command)
    {
        try
        {
            RememberContext(ControlScope.System, command.ContextId);
            var session = RequireSession();
            // Any kind other than a state request writes power: on only for TrackPowerOn, off for
            // every other kind. The state is then refreshed and published.
            if (command.Kind != DigitalSystemCommandKind.RequestDigitalSystemState)
                await session.SetSystemPowerAsync(command.Kind == DigitalSystemCommandKind.TrackPowerOn, stoppingToken);
            await session.RefreshSystemAsync(stoppingToken);
            PublishSystem(session.SystemState, command.CommandId, command.ContextId);
        }
        catch (Exception exception) when (HandleError(exception, "system"))
        {
        }
    }

    private void ScheduleLocomotive(LocomotiveCommand command)
    {
        LocomotiveQueue queue;
        lock (gate)
        {
            RememberContext(ControlScope.Locomotive, command.ContextId);
            // A global stop or full-state request sets a barrier on every queue: the pending speed
            // is cleared, the context is set to this command's and StopSequence is set to its
            // sequence. It then runs at once, bypassing the per-locomotive queues.
            if (command.Kind is LocomotiveCommandKind.EmergencyStopAll or LocomotiveCommandKind.RequestFullState)
            {
                foreach (var value in locomotiveQueues.Values)
                {
                    value.LatestSpeed = "";
                    value.Context = command.ContextId;
                    value.StopSequence = command.Sequence;
                }
                _ = ExecuteLocomotiveAsync(command);
                return;
            }

            if (!locomotiveQueues.TryGetValue(command.LocomotiveId, out queue!))
                locomotiveQueues.Add(command.LocomotiveId, queue = new LocomotiveQueue());
            // A new context resets the queue, so barriers and pending speeds from an older context
            // do not filter commands from the new one.
            if (queue.Context != command.ContextId)
            {
                queue.Context = command.ContextId;
                queue.StopSequence = -1;
                queue.LatestSpeed = "";
            }
            // Only the newest speed command is remembered. Example: speeds A and B are queued, and
            // A is skipped when it drains because LatestSpeed is B.
            if (command.Kind == LocomotiveCommandKind.SetLocomotiveSpeed) queue.LatestSpeed = command.CommandId;
            // A stop sets the barrier. Example: speed at sequence 6 is queued, then a stop at 7;
            // the speed is skipped, while a later speed at 8 runs because 8 is greater than 7.
            if (command.Kind is LocomotiveCommandKind.StopLocomotive or LocomotiveCommandKind.EmergencyStopLocomotive)
            {
                queue.StopSequence = command.Sequence;
                queue.LatestSpeed = "";
            }
        }

        // The session current at scheduling time is captured, so the command is dropped if a
        // different session is active by the time it drains.
        _ = DrainLocomotiveAsync(queue, command, connection.Current);
    }

    private async Task DrainLocomotiveAsync(LocomotiveQueue queue, LocomotiveCommand command, ECoSSession? session)
    {
        // Commands for one locomotive run one after another. Cancellation during shutdown abandons
        // the command without executing it.
        try { await queue.Serial.WaitAsync(stoppingToken); }
        catch (OperationCanceledException) { return; }
        try
        {
            lock (gate)
            {
                // Skips the command if its context is no longer the queue's or the current
                // locomotive context, or if the session has changed since scheduling.
                if (queue.Context != command.ContextId ||
                    CurrentContext(ControlScope.Locomotive) != command.ContextId ||
                    !ReferenceEquals(connection.Current, session))
                    return;
                // A speed runs only if it is still the newest speed and comes after the last stop.
                // A direction runs only after the last stop. Functions, stops and state requests
                // are not filtered here.
                if (command.Kind == LocomotiveCommandKind.SetLocomotiveSpeed &&
                    (queue.LatestSpeed != command.CommandId || command.Sequence <= queue.StopSequence))
                    return;
                if (command.Kind == LocomotiveCommandKind.SetLocomotiveDirection && command.Sequence <= queue.StopSequence)
                    return;
            }
            await ExecuteLocomotiveAsync(command);
        }
        finally { queue.Serial.Release(); }
    }

    /// <summary>
    /// Reasons longer than 500 characters are cut to 497 characters plus three dots, giving exactly
    /// 500. Device versions are empty while offline.
    /// </summary>
    private void PublishHardware(ECoSSession? session, string reason) => Publish(new AdapterMessage
    {
        ProtocolVersion = 1,
        HardwareConnectionChanged = new HardwareConnectionObservation
        {
            Available = session is not null,
            Reason = reason.Length <= 500 ? reason : reason[..497] + "...",
            State = session is null ? "disconnected" : "online",
            Endpoint = $"{connection.Host}:{connection.Port}",
            ProtocolVersion = session?.DeviceInformation.ProtocolVersion ?? "",
            ApplicationVersion = session?.DeviceInformation.ApplicationVersion ?? "",
            HardwareVersion = session?.DeviceInformation.HardwareVersion ?? "",
            TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds()
        }
    });

    private void SessionStateChanged(ECoSSessionEvent change)
    {
        // Reads the connection's current session rather than the event source, and does nothing
        // while offline.
        if (connection.Current is not { } session) return;
        if (change.Kind == ECoSSessionEventKind.System)
            PublishSystem(session.SystemState, "");
        else if (change.Kind == ECoSSessionEventKind.Locomotive &&
                 session.Locomotives.TryGetValue(change.ObjectId, out var state))
        {
            // Several logical locomotives may be bound to the same ECoS object, and each of them
            // gets an unsolicited update with an empty command id.
            foreach (var binding in SnapshotLocomotiveBindings().Where(value => value.ObjectId == change.ObjectId))
                PublishLocomotive(binding, state, "", CurrentContext(ControlScope.Locomotive));
        }
        else if (change.Kind == ECoSSessionEventKind.Accessory)
        {
            PublishChangedAccessories(session);
        }
        else if (change.Kind == ECoSSessionEventKind.Feedback &&
                 session.FeedbackModules.TryGetValue(change.ObjectId, out var module))
        {
            PublishFeedback(module);
        }
    }

    private void PublishLocomotive(LocomotiveBinding binding, ECoSLocomotive value, string commandId, string contextId) =>
        Publish(new AdapterMessage
        {
            ProtocolVersion = 1,
            LocomotiveStateChanged = Observation(binding, value, commandId, contextId)
        });

    /// <summary>
    /// Builds the observation and advances that locomotive's revision. Speed and emergency-stop
    /// flags come from decoding the raw ECoS speed.
    /// </summary>
    private LocomotiveObservation Observation(LocomotiveBinding binding, ECoSLocomotive value, string commandId, string contextId)
    {
        var speed = ECoSSpeedCodec.Decode(value.Speed);
        var observation = new LocomotiveObservation
        {
            LocomotiveId = binding.Id.ToString(),
            Speed = speed.Normalized,
            Direction = value.Reverse ? LocomotiveDirection.Reverse : LocomotiveDirection.Forward,
            EmergencyStopped = speed.EmergencyStop,
            Revision = Next(locomotiveRevisions, binding.Id),
            CommandId = commandId ?? "",
            ContextId = contextId
        };
        // Functions the session reports as existing take their hardware state. Configured numbers
        // still missing are added as off, for example hardware F0 on with configured 0 and 1 gives
        // 0 on and 1 off.
        foreach (var function in value.Functions.Where(function => function.Exists))
            observation.Functions[function.Number] = function.State;
        foreach (var function in binding.Functions) observation.Functions.TryAdd(function, false);
        return observation;
    }

    private void PublishAccessory(Guid id, string state, string commandId, string contextId) =>
        Publish(new AdapterMessage
        {
            ProtocolVersion = 1,
            AccessoryStateChanged = NewAccessoryObservation(id, state, commandId, contextId)
        });

    private AccessoryObservation NewAccessoryObservation(Guid id, string state, string commandId, string contextId)
    {
        // Records the state as reported before building the message, so later diffs compare
        // against it even if no callback is connected.
        lock (gate) reportedAccessoryStates[id] = state;
        return new AccessoryObservation
        {
            AccessoryId = id.ToString(),
            ObservedState = state,
            TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
            Revision = Next(accessoryRevisions, id),
            CommandId = commandId ?? "",
            ContextId = contextId,
            ObservationSource = "ecos"
        };
    }

    /// <summary>
    /// Derives a state by matching port outputs against the mappings. It is a state, not a port
    /// value, that is published.
    /// </summary>
    private static string AccessoryState(ECoSSession session, AccessoryBinding binding)
    {
        var outputs = session.AccessoryOutputSnapshot();
        var protocol = ECoSAccessoryOutputs.Protocol(binding.Protocol);
        // A decoder protocol that ECoSAccessoryOutputs does not recognise yields "unknown".
        if (protocol is null) return "unknown";
        // A mapping qualifies if its state is allowed, it has at least one active output, and
        // every active output equals the snapshot value for its port; a port absent from the
        // snapshot compares as the value type's default. Take(2) is enough to tell one state from
        // several.
        var states = binding.Mappings
            .Where(mapping => binding.States.Contains(mapping.State))
            .Where(mapping => mapping.OutputCommands.Any(static output => output.Active) &&
                mapping.OutputCommands.Where(static output => output.Active).All(output =>
                    outputs.GetValueOrDefault(new ECoSAccessoryPort(protocol, output.Address)) == output.Closed))
            .Select(static mapping => mapping.State)
            .Distinct()
            .Take(2)
            .ToArray();
        // Exactly one qualifying state is returned. None, or two different states satisfied by the
        // same outputs, give "unknown".
        return states.Length == 1 ? states[0] : "unknown";
    }

    private void PublishChangedAccessories(ECoSSession session)
    {
        lock (gate)
        {
            // Skipped while a switch is in progress or if the session has been replaced. The
            // finally block of the accessory command catches up afterwards.
            if (switchingAccessory || !ReferenceEquals(connection.Current, session)) return;
            foreach (var binding in accessories.Values)
            {
                var state = AccessoryState(session, binding);
                // An accessory never reported compares as null, so its first derived state is
                // always published.
                if (reportedAccessoryStates.GetValueOrDefault(binding.Id) != state)
                    PublishAccessory(binding.Id, state, "", CurrentContext(ControlScope.Accessory));
            }
        }
    }

    private void PublishAccessoryFailure(AccessoryCommand command, string reason) => Publish(new AdapterMessage
    {
        ProtocolVersion = 1,
        AccessoryCommandFailed = new AccessoryCommandFailed
        {
            AccessoryId = command.AccessoryId,
            CommandId = command.CommandId,
            ContextId = command.ContextId,
            Reason = reason
        }
    });

    private void PublishLocomotiveFailure(LocomotiveCommand command, string reason) => Publish(new AdapterMessage
    {
        ProtocolVersion = 1,
        LocomotiveCommandFailed = new LocomotiveCommandFailed
        {
            LocomotiveId = command.LocomotiveId,
            CommandId = command.CommandId,
            ContextId = command.ContextId,
            Reason = reason
        }
    });

    /// <summary>
    /// One global revision counter, incremented atomically, covers all system messages. Without an
    /// explicit context, the current system context is used.
    /// </summary>
    private void PublishSystem(ECoSSystemState state, string commandId, string? contextId = null) => Publish(new AdapterMessage
    {
        ProtocolVersion = 1,
        DigitalSystemStateChanged = new DigitalSystemObservation
        {
            State = state switch
            {
                ECoSSystemState.TrackPowerOn => DigitalSystemState.DigitalSystemTrackPowerOn,
                ECoSSystemState.TrackPowerOff => DigitalSystemState.DigitalSystemTrackPowerOff,
                ECoSSystemState.Shutdown => DigitalSystemState.DigitalSystemShutdown,
                _ => DigitalSystemState.Unknown
            },
            TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
            Revision = Interlocked.Increment(ref systemRevision),
            CommandId = commandId ?? "",
            ContextId = contextId ?? CurrentContext(ControlScope.System)
        }
    });

    private void PublishFeedback(ECoSFeedbackModule module)
    {
        // Sends one message per port. A port is occupied when its bit is set in the 64-bit state
        // mask; ports 64 and above are always reported free. Example: state 5 with 4 ports gives
        // ports 0 and 2 occupied.
        for (var port = 0; port < module.Ports; port++)
        {
            // Only the first RailCom entry for a port is attached.
            var railCom = module.RailCom.FirstOrDefault(value => value.Port == port);
            var observation = new FeedbackObservation
            {
                ModuleReference = module.ObjectId.ToString(),
                Port = port,
                Occupied = port < 64 && (module.State & (1UL << port)) != 0,
                TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
                Revision = Interlocked.Increment(ref feedbackRevision)
            };
            if (railCom is not null)
                observation.Railcom = new RailComObservation
                {
                    Port = railCom.Port,
                    Address = railCom.Address,
                    Direction = railCom.Direction
                };
            Publish(new AdapterMessage { ProtocolVersion = 1, FeedbackStateChanged = observation });
        }
    }

    /// <summary>
    /// Modules are ordered by object id, and every port becomes an entry in one snapshot message,
    /// built the same way as in PublishFeedback. Each entry takes its own feedback revision.
    /// </summary>
    private void PublishFeedbackSnapshot(IEnumerable<ECoSFeedbackModule> modules)
    {
        var snapshot = new FeedbackFullStateSnapshot();
        foreach (var module in modules.OrderBy(value => value.ObjectId))
        {
            for (var port = 0; port < module.Ports; port++)
            {
                var railCom = module.RailCom.FirstOrDefault(value => value.Port == port);
                var observation = new FeedbackObservation
                {
                    ModuleReference = module.ObjectId.ToString(),
                    Port = port,
                    Occupied = port < 64 && (module.State & (1UL << port)) != 0,
                    TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
                    Revision = Interlocked.Increment(ref feedbackRevision)
                };
                if (railCom is not null)
                    observation.Railcom = new RailComObservation
                    {
                        Port = railCom.Port,
                        Address = railCom.Address,
                        Direction = railCom.Direction
                    };
                snapshot.Feedback.Add(observation);
            }
        }
        Publish(new AdapterMessage { ProtocolVersion = 1, FeedbackFullStateSnapshot = snapshot });
    }

    /// <summary>
    /// The IOException thrown while offline is a type HandleError accepts, so it becomes a failure
    /// message rather than an unhandled error.
    /// </summary>
    private ECoSSession RequireSession() => connection.Current ?? throw new IOException("ECoS is not online.");

    private void Publish(AdapterMessage message)
    {
        Action<AdapterMessage>? output;
        // The callback is read under the lock and invoked after the lock taken here is released.
        // Messages published while no consumer is connected are dropped.
        lock (gate) output = emit;
        output?.Invoke(message);
    }

    private bool TryLocomotive(Guid id, out LocomotiveBinding value) { lock (gate) return locomotives.TryGetValue(id, out value!); }
    private bool TryAccessory(Guid id, out AccessoryBinding value) { lock (gate) return accessories.TryGetValue(id, out value!); }
    private LocomotiveBinding[] SnapshotLocomotiveBindings() { lock (gate) return [.. locomotives.Values]; }
    private AccessoryBinding[] SnapshotAccessoryBindings() { lock (gate) return [.. accessories.Values]; }
    private string CurrentContext(ControlScope scope) { lock (gate) return contexts.GetValueOrDefault(scope, ""); }

    private void RememberContext(ControlScope scope, string value)
    {
        // Blank context ids leave the remembered context unchanged.
        if (!string.IsNullOrWhiteSpace(value)) lock (gate) contexts[scope] = value;
    }

    private long Next(Dictionary<Guid, long> revisions, Guid id)
    {
        // Revisions start at 1 for each id and rise by one with every observation of that id.
        lock (gate) return revisions[id] = revisions.GetValueOrDefault(id) + 1;
    }

    private static string StateText(ECoSSystemState state) =>
        state switch { ECoSSystemState.TrackPowerOn => "GO", ECoSSystemState.TrackPowerOff => "STOP", ECoSSystemState.Shutdown => "SHUTDOWN", _ => "UNKNOWN" };

    /// <summary>
    /// Used as an exception filter. Cancellation during shutdown is accepted without logging; every
    /// other exception is logged, but only the listed types are accepted, and any other exception
    /// propagates.
    /// </summary>
    private bool HandleError(Exception exception, string scope)
    {
        if (exception is OperationCanceledException && stoppingToken.IsCancellationRequested) return true;
        if (exception is ECoSControlConflictException)
            logger.LogWarning("ECoS {Scope} command rejected: control conflict", scope);
        else
            logger.LogWarning("ECoS {Scope} command failed ({ErrorType})", scope, exception.GetType().Name);
        return exception is IOException or System.Net.Sockets.SocketException or TimeoutException or
            ECoSCommandException or ECoSProtocolException or ECoSControlConflictException or
            InvalidOperationException or ArgumentOutOfRangeException;
    }

    /// <summary>
    /// Links a logical locomotive id to an ECoS object id and its sorted, deduplicated configured
    /// function numbers.
    /// </summary>
    private sealed record LocomotiveBinding(
        Guid Id,
        ushort ObjectId,
        IReadOnlyList<int> Functions);

    private sealed record AccessoryBinding(
        Guid Id,
        string Protocol,
        IReadOnlyList<string> States,
        IReadOnlyList<AccessoryStateMapping> Mappings);

    /// <summary>
    /// Per-locomotive scheduling state, read and written under the runtime's lock. A StopSequence
    /// of -1 lets every sequence greater than -1 pass the stop barrier.
    /// </summary>
    private sealed class LocomotiveQueue
    {
        public readonly SemaphoreSlim Serial = new(1, 1);
        public string LatestSpeed = "";
        public string Context = "";
        public long StopSequence = -1;
    }

    private enum ControlScope { Locomotive, Accessory, System }
}
