/*
 * Bridges adapter commands to a CAN-based command station and turns the station's traffic back
 * into AdapterMessage observations. Each Handle entry point starts an async executor through Run.
 * The executor requires an online session, serializes work per locomotive or accessory with that
 * item's semaphore, sends CAN commands, updates the cached state, and publishes the result through
 * the callback registered by Connected. When the connection service reports a new session, the
 * message subscription is moved to it, the roster is reloaded and every known locomotive is
 * queried again. One lock, gate, guards the dictionaries, contexts and callback, and it is never
 * held across an await.
 */
using PelroVik.Adapter.Core;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Protocol.MarklinCan;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace PelroVik.Adapter.Marklin;

public sealed class MarklinAdapterRuntime :
    IAdapterCommandHandler,
    IAdapterAccessoryCommandHandler,
    IAdapterSystemCommandHandler,
    IAdapterOperationHandler
{
    /// <summary>
    /// Cached view of one bound locomotive. Entry is the resolved registry binding. Speed,
    /// Direction and Functions come from station replies or broadcasts. Revision grows each time an
    /// observation is built. Commands is a one-slot semaphore, so commands for the same locomotive
    /// reach the station one at a time.
    /// </summary>
    private sealed class LocomotiveState(
        Guid id,
        LocomotiveDefinition definition)
    {
        public Guid Id { get; } = id;

        public LocomotiveDefinition Definition { get; set; } = definition;

        public MarklinLocomotiveRegistryEntry? Entry { get; set; }

        public double Speed { get; set; }

        public LocomotiveDirection Direction { get; set; }

        /// <summary>
        /// Only function numbers the station has reported are stored here; Observation marks every
        /// other configured number as "unknown".
        /// </summary>
        public Dictionary<int, bool> Functions { get; } = [];

        public bool EmergencyStopped { get; set; }

        public long Revision { get; set; }

        public SemaphoreSlim Commands { get; } = new(1, 1);
    }

    /// <summary>
    /// Cached view of one bound accessory: the last known closed/open value per output address, and
    /// the state name derived from those values or from the last successful switch command.
    /// </summary>
    private sealed class AccessoryState(
        Guid id,
        AccessoryDefinition definition)
    {
        public Guid Id { get; } = id;

        public AccessoryDefinition Definition { get; set; } = definition;

        public Dictionary<int, bool> Outputs { get; } = [];

        /// <summary>
        /// Holds "unknown" until a command succeeds or ResolveAccessoryState finds a mapping whose
        /// outputs all match.
        /// </summary>
        public string State { get; set; } = "unknown";

        public long Revision { get; set; }

        public SemaphoreSlim Commands { get; } = new(1, 1);
    }

    private readonly MarklinConnectionService connection;
    private readonly MarklinCapabilities capabilities;
    private readonly MarklinOptions options;
    private readonly TimeProvider clock;
    private readonly ILogger<MarklinAdapterRuntime> logger;
    /// <summary>
    /// Taken from ApplicationStopping and passed to every station call and semaphore wait, so
    /// shutdown cancels work in flight; ObserveAsync discards the resulting cancellation silently.
    /// </summary>
    private readonly CancellationToken stoppingToken;
    /// <summary>
    /// Guards the dictionaries below, the index, the three context strings, emit and subscribed.
    /// Per-item fields such as Speed or Outputs are changed outside this lock.
    /// </summary>
    private readonly object gate = new();
    private readonly MarklinLocomotiveRegistry registry = new();
    private readonly Dictionary<Guid, LocomotiveState> locomotives = [];
    /// <summary>
    /// Reverse index from station LocId to bound locomotives, rebuilt as a whole by
    /// ReindexLocomotives. A list is used because more than one binding can resolve to the same
    /// LocId.
    /// </summary>
    private readonly Dictionary<uint, List<LocomotiveState>> locomotivesByLocId = [];
    private readonly Dictionary<Guid, AccessoryState> accessories = [];
    /// <summary>
    /// Last occupancy per (module, port) from S88 events and polls; DiagnosticSnapshot reports its
    /// count.
    /// </summary>
    private readonly Dictionary<(ushort Module, int Port), bool> feedback = [];
    private Action<AdapterMessage>? emit;
    private MarklinSession? subscribed;
    /// <summary>
    /// Last ContextId received for each command area. It is attached to unsolicited observations,
    /// which carry an empty CommandId, so consumers can relate them to the latest configuration.
    /// </summary>
    private string locomotiveContext = "";
    private string accessoryContext = "";
    private string systemContext = "";
    private long systemRevision;
    private long feedbackRevision;

    public MarklinAdapterRuntime(
        MarklinConnectionService connection,
        MarklinCapabilities capabilities,
        IOptions<MarklinOptions> options,
        TimeProvider clock,
        ILogger<MarklinAdapterRuntime> logger,
        IHostApplicationLifetime lifetime)
    {
        this.connection = connection;
        this.capabilities = capabilities;
        this.options = options.Value;
        this.clock = clock;
        this.logger = logger;
        stoppingToken = lifetime.ApplicationStopping;
        // The handler runs for every session change, and the first one subscribes MessageReceived
        // to the live session.
        connection.SessionChanged += SessionChanged;
    }

    public MarklinRuntimeDiagnosticSnapshot DiagnosticSnapshot()
    {
        // Counts are taken under gate so they agree with each other. The second figure counts
        // locomotives whose resolved entry carries an MfxUid.
        lock (gate)
            return new(
                locomotives.Count,
                locomotives.Values.Count(value => value.Entry?.MfxUid is not null),
                accessories.Count,
                feedback.Count);
    }

    /// <summary>
    /// Stores the output callback, then pushes hardware status and, when a session exists, system
    /// state, so a newly connected consumer starts from current values without having to ask for
    /// them.
    /// </summary>
    public void Connected(Action<AdapterMessage> output)
    {
        lock (gate) emit = output;
        PublishHardware(connection.Current);
        if (connection.Current is { } session)
            PublishSystem(session.SystemState, "", CurrentSystemContext());
    }

    /// <summary>
    /// After this Publish finds no callback and drops every message, while the station subscription
    /// keeps updating cached state.
    /// </summary>
    public void Disconnected() { lock (gate) emit = null; }

    /// <summary>
    /// Returns at once. The command runs in the background and reports its result or failure only
    /// through published messages.
    /// </summary>
    public void Handle(LocomotiveCommand command)
    {
        Run(ExecuteLocomotiveAsync(command));
    }

    public void Handle(AccessoryCommand command)
    {
        Run(ExecuteAccessoryAsync(command));
    }

    public void Handle(DigitalSystemCommand command)
    {
        Run(ExecuteSystemAsync(command));
    }

    public void Handle(AdapterOperationRequest request)
    {
        Run(ExecuteOperationAsync(request));
    }

    /// <summary>
    /// Moves the MessageReceived subscription from the old session to the new one under gate, so
    /// messages from a replaced session are no longer applied. Capabilities and hardware status are
    /// updated for both cases; null publishes Offline. A new session also reloads the roster,
    /// publishes its system state and starts resynchronization in the background.
    /// </summary>
    private void SessionChanged(MarklinSession? session)
    {
        lock (gate)
        {
            if (subscribed is not null) subscribed.MessageReceived -= MessageReceived;
            subscribed = session;
            if (subscribed is not null) subscribed.MessageReceived += MessageReceived;
        }
        if (session is not null) registry.UpdateRoster(session.Roster);
        capabilities.Update(session);
        PublishHardware(session);
        if (session is not null)
        {
            PublishSystem(session.SystemState, "", CurrentSystemContext());
            Run(ResynchronizeKnownStateAsync(session));
        }
    }

    private async Task ExecuteLocomotiveAsync(LocomotiveCommand command)
    {
        // Commands whose CommandId or ContextId is not a GUID are dropped without any failure
        // message.
        if (!Guid.TryParse(command.CommandId, out _) ||
            !Guid.TryParse(command.ContextId, out _))
            return;
        try
        {
            var session = RequireSession();
            // Full-state requests replace the binding set and record the context themselves, so
            // they return before the context update below.
            if (command.Kind == LocomotiveCommandKind.RequestFullState)
            {
                await SynchronizeLocomotivesAsync(session, command);
                return;
            }
            lock (gate) locomotiveContext = command.ContextId;
            if (command.Kind == LocomotiveCommandKind.EmergencyStopAll)
            {
                // Halts the whole station and publishes Halt directly, without waiting for the
                // station to report its new state.
                await session.ExecuteAsync(MarklinCanCommands.SystemHalt(), cancellationToken: stoppingToken);
                PublishSystem(MarklinSystemState.Halt, command.CommandId, CurrentSystemContext());
                return;
            }
            // An unknown or malformed locomotive id returns quietly, with no failure published.
            if (!Guid.TryParse(command.LocomotiveId, out var locomotiveId) ||
                !TryLocomotive(locomotiveId, out var state))
                return;
            // Waiting before the try block matters: if the wait is cancelled, the finally does not
            // run, so the semaphore is released only when it was actually acquired.
            await state.Commands.WaitAsync(stoppingToken);
            try
            {
                var entry = await EnsureEntryAsync(session, state);
                switch (command.Kind)
                {
                    case LocomotiveCommandKind.SetLocomotiveSpeed:
                        // The cached speed comes from the station's reply, not from the requested
                        // value, so the observation shows what the station accepted.
                        var speed = await session.RequestAsync<MarklinLocomotiveSpeedMessage>(
                            MarklinCanCommands.SetSpeed(entry.LocId, command.NormalizedSpeed),
                            cancellationToken: stoppingToken);
                        Apply(state, speed);
                        state.EmergencyStopped = false;
                        break;
                    case LocomotiveCommandKind.SetLocomotiveDirection:
                        var direction = command.Direction == LocomotiveDirection.Reverse
                            ? MarklinLocomotiveDirection.Reverse
                            : MarklinLocomotiveDirection.Forward;
                        var directionMessage = await session.RequestAsync<MarklinLocomotiveDirectionMessage>(
                            MarklinCanCommands.SetDirection(entry.LocId, direction),
                            cancellationToken: stoppingToken);
                        Apply(state, directionMessage);
                        break;
                    case LocomotiveCommandKind.StopLocomotive:
                        var stopped = await session.RequestAsync<MarklinLocomotiveSpeedMessage>(
                            MarklinCanCommands.SetSpeed(entry.LocId, 0),
                            cancellationToken: stoppingToken);
                        Apply(state, stopped);
                        state.EmergencyStopped = false;
                        break;
                    case LocomotiveCommandKind.EmergencyStopLocomotive:
                        // This command expects no reply, so speed is set to 0 locally.
                        // EmergencyStopped stays true until a later positive speed or an explicit
                        // speed or stop command clears it.
                        await session.ExecuteAsync(MarklinCanCommands.EmergencyStopLocomotive(entry.LocId), cancellationToken: stoppingToken);
                        state.Speed = 0;
                        state.EmergencyStopped = true;
                        break;
                    case LocomotiveCommandKind.SetLocomotiveFunction:
                        var function = await session.RequestAsync<MarklinLocomotiveFunctionMessage>(
                            MarklinCanCommands.SetFunction(entry.LocId, command.FunctionNumber, command.FunctionOn),
                            cancellationToken: stoppingToken);
                        Apply(state, function);
                        break;
                    case LocomotiveCommandKind.RequestLocomotiveState:
                        await RefreshLocomotiveAsync(session, state);
                        break;
                    default:
                        // Unrecognised kinds leave without publishing; the finally still releases
                        // the semaphore.
                        return;
                }
                PublishLocomotive(state, command.CommandId, command.ContextId);
            }
            finally { state.Commands.Release(); }
        }
        catch (Exception exception) when (Handled(exception))
        {
            logger.LogWarning("Märklin locomotive command failed ({ErrorType})", exception.GetType().Name);
            PublishLocomotiveFailure(command, FailureReason(exception));
        }
    }

    /// <summary>
    /// Replaces the set of bound locomotives with those in the command. It then queries each one
    /// and publishes a single FullStateSnapshot. A locomotive id that is not a GUID throws before
    /// the live dictionary changes, although the registry's definitions were already updated by
    /// then.
    /// </summary>
    private async Task SynchronizeLocomotivesAsync(
        MarklinSession session,
        LocomotiveCommand command)
    {
        registry.UpdateDefinitions(command.Locomotives);
        registry.UpdateRoster(session.Roster);
        var next = new Dictionary<Guid, LocomotiveState>();
        foreach (var definition in command.Locomotives)
        {
            if (!Guid.TryParse(definition.LocomotiveId, out var id))
                throw new ArgumentException("Invalid Märklin locomotive binding.");
            LocomotiveState state;
            lock (gate)
                state = locomotives.GetValueOrDefault(id) ?? new(id, definition.Clone());
            state.Definition = definition.Clone();
            next[id] = state;
        }
        lock (gate)
        {
            locomotiveContext = command.ContextId;
            // Bindings missing from the command are removed and their semaphores disposed. The
            // keys are copied with ToArray first because the dictionary is changed inside the
            // loop.
            foreach (var id in locomotives.Keys.Where(id => !next.ContainsKey(id)).ToArray())
            {
                locomotives[id].Commands.Dispose();
                locomotives.Remove(id);
            }
            foreach (var item in next) locomotives[item.Key] = item.Value;
        }
        // Runs after the swap so the LocId index matches the new binding set before any station
        // broadcast is applied.
        ReindexLocomotives();

        var snapshot = new FullStateSnapshot { CommandId = command.CommandId, ContextId = command.ContextId };
        foreach (var state in next.Values)
        {
            // A locomotive whose query fails is logged and left out of the snapshot, but it stays
            // bound and can still take commands.
            try
            {
                await RefreshLocomotiveAsync(session, state);
                snapshot.Locomotives.Add(Observation(state, command.CommandId, command.ContextId));
            }
            catch (Exception exception) when (Handled(exception))
            {
                logger.LogWarning(
                    "Märklin state query skipped for {LocomotiveId} ({ErrorType})",
                    state.Id, exception.GetType().Name);
            }
        }
        Publish(new AdapterMessage { FullStateSnapshot = snapshot });
    }

    /// <summary>
    /// Resolves the registry entry used to address a locomotive. If it is missing or unavailable,
    /// the full roster is read again and the lookup is retried once; a second miss throws with the
    /// entry's own reason when one exists. For Mfx entries the UID/SID pair is also checked with
    /// the station. A failed check triggers one roster reread and one more check before giving up.
    /// </summary>
    private async Task<MarklinLocomotiveRegistryEntry> EnsureEntryAsync(
        MarklinSession session,
        LocomotiveState state)
    {
        if (!registry.TryResolve(state.Id, out var entry) || !entry.Available)
        {
            registry.UpdateRoster(await session.ReadRosterAsync(stoppingToken, requireComplete: true));
            ReindexLocomotives();
            if (!registry.TryResolve(state.Id, out entry) || !entry.Available)
                throw new InvalidOperationException(entry?.UnavailableReason ?? "Märklin locomotive binding is unavailable.");
        }
        if (entry.Protocol == MarklinLocomotiveProtocol.Mfx)
        {
            var verification = await session.VerifyMfxAsync(entry.MfxUid!.Value, entry.Sid!.Value, stoppingToken);
            if (!verification.Verified)
            {
                registry.UpdateRoster(await session.ReadRosterAsync(stoppingToken, requireComplete: true));
                ReindexLocomotives();
                if (!registry.TryResolve(state.Id, out entry) || !entry.Available)
                    throw new InvalidOperationException("mfx UID could not be resolved after station restart.");
                verification = await session.VerifyMfxAsync(entry.MfxUid!.Value, entry.Sid!.Value, stoppingToken);
                if (!verification.Verified)
                    throw new InvalidOperationException("mfx UID/SID verification failed.");
            }
        }
        // Caching the entry lets DiagnosticSnapshot count Mfx bindings without another registry
        // lookup.
        state.Entry = entry;
        return entry;
    }

    /// <summary>
    /// Reads speed and direction, which are both required, and then each configured function.
    /// Function numbers are de-duplicated and limited to 0 through 31. Example: FunctionNumbers [0,
    /// 3, 3, 40] produces two queries, for 0 and 3.
    /// </summary>
    private async Task RefreshLocomotiveAsync(MarklinSession session, LocomotiveState state)
    {
        var entry = await EnsureEntryAsync(session, state);
        var speed = await session.GetSpeedAsync(entry.LocId, stoppingToken);
        var direction = await session.GetDirectionAsync(entry.LocId, stoppingToken);
        if (speed.Speed is null || direction.Direction is null)
            throw new InvalidOperationException("Märklin station did not return locomotive state.");
        Apply(state, speed);
        Apply(state, direction);
        foreach (var number in state.Definition.FunctionNumbers.Distinct().Where(number => number is >= 0 and <= 31))
        {
            var value = await session.GetFunctionAsync(entry.LocId, number, stoppingToken);
            Apply(state, value);
        }
    }

    /// <summary>
    /// Same flow as the locomotive path: GUID checks, an online session, and the accessory's
    /// semaphore around the switch sequence. Failures covered by Handled publish
    /// AccessoryCommandFailed.
    /// </summary>
    private async Task ExecuteAccessoryAsync(AccessoryCommand command)
    {
        if (!Guid.TryParse(command.CommandId, out _) ||
            !Guid.TryParse(command.ContextId, out _))
            return;
        try
        {
            var session = RequireSession();
            if (command.Kind == AccessoryCommandKind.RequestAccessoryFullState)
            {
                SynchronizeAccessories(command);
                return;
            }
            lock (gate) accessoryContext = command.ContextId;
            if (!Guid.TryParse(command.AccessoryId, out var accessoryId) ||
                !TryAccessory(accessoryId, out var state))
                return;
            await state.Commands.WaitAsync(stoppingToken);
            try
            {
                if (command.Kind == AccessoryCommandKind.RequestAccessoryState)
                {
                    // Answers from the cached state without asking the station.
                    PublishAccessory(state, command.CommandId, command.ContextId); return;
                }
                // SingleOrDefault throws InvalidOperationException when two mappings share the
                // target name; that is reported as "marklin-command-failed". A missing mapping is
                // reported as "invalid-binding".
                var mapping = state.Definition.StateMappings.SingleOrDefault(value => value.State == command.TargetState) ??
                    throw new ArgumentException("The accessory state has no digital mapping.");
                // Outputs are switched in mapping order. If a later send fails, earlier outputs
                // are already recorded in Outputs, but State keeps its previous name.
                foreach (var output in mapping.OutputCommands)
                {
                    var protocol = AccessoryProtocol(state.Definition.DecoderProtocol);
                    var encoded = MarklinAccessoryAddressCodec.Encode(protocol, output.Address);
                    await session.ExecuteAsync(
                        MarklinCanCommands.SwitchAccessory(
                            encoded,
                            output.Closed ? (byte)0x01 : (byte)0x00,
                            output.Active,
                            output.Active && options.AccessoryPulseMs > 0
                                ? TimeSpan.FromMilliseconds(options.AccessoryPulseMs)
                                : null),
                        cancellationToken: stoppingToken);
                    state.Outputs[output.Address] = output.Closed;
                }
                // The state name is set to the requested target directly, not derived through
                // ResolveAccessoryState.
                state.State = command.TargetState;
                PublishAccessory(state, command.CommandId, command.ContextId);
            }
            finally { state.Commands.Release(); }
        }
        catch (Exception exception) when (Handled(exception))
        {
            logger.LogWarning("Märklin accessory command failed ({ErrorType})", exception.GetType().Name);
            PublishAccessoryFailure(command, FailureReason(exception));
        }
    }

    /// <summary>
    /// Replaces the accessory binding set and publishes a snapshot built only from cached state,
    /// with no station traffic, which is why this method is synchronous. Each definition is
    /// validated first: it needs a GUID id, at least one mapping, a known protocol, and addresses
    /// the codec can encode.
    /// </summary>
    private void SynchronizeAccessories(AccessoryCommand command)
    {
        var next = new Dictionary<Guid, AccessoryState>();
        foreach (var definition in command.Accessories)
        {
            if (!Guid.TryParse(definition.AccessoryId, out var id) ||
                definition.StateMappings.Count == 0)
                throw new ArgumentException("Invalid Märklin accessory binding.");
            var protocol = AccessoryProtocol(definition.DecoderProtocol);
            // The encoded value is thrown away. The call is there so an address the codec cannot
            // encode for this protocol fails the whole synchronization before anything is stored.
            foreach (var address in definition.StateMappings
                .SelectMany(value => value.OutputCommands)
                .Select(value => value.Address)
                .Distinct())
                MarklinAccessoryAddressCodec.Encode(protocol, address);
            AccessoryState state;
            lock (gate)
                state = accessories.GetValueOrDefault(id) ?? new(id, definition.Clone());
            state.Definition = definition.Clone();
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
            foreach (var item in next) accessories[item.Key] = item.Value;
        }
        var snapshot = new AccessoryFullStateSnapshot
        {
            CommandId = command.CommandId,
            ContextId = command.ContextId
        };
        foreach (var state in next.Values)
            snapshot.Accessories.Add(AccessoryObservation(state, command.CommandId, command.ContextId));
        Publish(new AdapterMessage { AccessoryFullStateSnapshot = snapshot });
    }

    /// <summary>
    /// Track power commands map one-to-one onto station commands. A state request refreshes the
    /// participant list instead. In both cases the state published afterwards is whatever the
    /// session reports, not the requested value. Failures here are logged only; no failure message
    /// is published.
    /// </summary>
    private async Task ExecuteSystemAsync(DigitalSystemCommand command)
    {
        if (!Guid.TryParse(command.CommandId, out _) ||
            !Guid.TryParse(command.ContextId, out _))
            return;
        try
        {
            var session = RequireSession();
            lock (gate) systemContext = command.ContextId;
            if (command.Kind == DigitalSystemCommandKind.RequestDigitalSystemState)
            {
                await session.RefreshParticipantsAsync(stoppingToken);
            }
            else
            {
                var message = command.Kind switch
                {
                    DigitalSystemCommandKind.TrackPowerOn => MarklinCanCommands.SystemGo(),
                    DigitalSystemCommandKind.TrackPowerOff => MarklinCanCommands.SystemStop(),
                    DigitalSystemCommandKind.EmergencyIdle => MarklinCanCommands.SystemHalt(),
                    _ => throw new ArgumentOutOfRangeException(nameof(command.Kind))
                };
                await session.ExecuteAsync(message, cancellationToken: stoppingToken);
            }
            PublishSystem(session.SystemState, command.CommandId, command.ContextId);
        }
        catch (Exception exception) when (Handled(exception))
        {
            logger.LogWarning("Märklin system command failed ({ErrorType})", exception.GetType().Name);
        }
    }

    /// <summary>
    /// Publishes exactly one AdapterOperationResult for each request that ends normally or with an
    /// exception accepted by Handled. In the failure case Error carries the exception message. Any
    /// other exception escapes before the publish, and no result is sent.
    /// </summary>
    private async Task ExecuteOperationAsync(AdapterOperationRequest request)
    {
        var result = new AdapterOperationResult { OperationId = request.OperationId };
        try
        {
            // Host and port are checked for every kind, even ReadRollingStock, which reads from
            // the current session and not from the target.
            if (!Guid.TryParse(request.OperationId, out _) ||
                string.IsNullOrWhiteSpace(request.TargetHost) ||
                request.TargetPort is < 1 or > 65535)
                throw new ArgumentException("Invalid Märklin adapter operation.");
            if (request.Kind == AdapterOperationKind.TestConnection)
            {
                // Probes the given endpoint through the connection service instead of using the
                // current session.
                var probe = await connection.TestConnectionAsync(request.TargetHost, request.TargetPort, stoppingToken);
                result.ConnectionTest = new AdapterConnectionTestResult
                {
                    Connected = true,
                    ProtocolVersion = "CAN 2.0 / UDP",
                    HardwareVersion = probe.Capabilities.Variant.ToString(),
                    ApplicationVersion = HighestVersion(probe.Participants),
                    Status = probe.SystemState.ToString()
                };
                result.Success = true;
            }
            else if (request.Kind == AdapterOperationKind.ReadRollingStock)
            {
                var session = RequireSession();
                // Passes true for requireComplete, the same as EnsureEntryAsync, so the import and
                // the registry see the full roster.
                var locomotives = await session.ReadRosterAsync(stoppingToken, true);
                registry.UpdateRoster(locomotives);
                result.RollingStock.AddRange(locomotives.Select(ToImportEntry));
                result.Success = true;
            }
            else throw new ArgumentException("Unsupported Märklin adapter operation.");
        }
        catch (Exception exception) when (Handled(exception))
        {
            result.Success = false;
            result.Error = exception.Message;
        }
        Publish(new AdapterMessage { AdapterOperationResult = result });
    }

    /// <summary>
    /// Queries every known locomotive on a new session and publishes each one with an empty
    /// CommandId and the last context. The list is copied under gate, so the awaits below run
    /// without the lock and are not affected by concurrent resynchronization of the dictionary.
    /// Failures are logged per locomotive and do not stop the loop.
    /// </summary>
    private async Task ResynchronizeKnownStateAsync(MarklinSession session)
    {
        registry.UpdateRoster(session.Roster);
        LocomotiveState[] snapshot;
        lock (gate) snapshot = [.. locomotives.Values];
        ReindexLocomotives();
        foreach (var state in snapshot)
        {
            try
            {
                await RefreshLocomotiveAsync(session, state);
                PublishLocomotive(state, "", CurrentLocomotiveContext());
            }
            catch (Exception exception) when (Handled(exception))
            {
                logger.LogWarning(
                    "Märklin reconnect state query failed for {LocomotiveId} ({ErrorType})",
                    state.Id, exception.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Handles unsolicited station traffic from the subscribed session. Messages flagged as
    /// Response are skipped. Locomotive messages carrying a value update every binding at that
    /// LocId. Stop, Go, Halt and Overload system messages republish the session's current state
    /// rather than a state read from the message.
    /// </summary>
    private void MessageReceived(MarklinCanMessage message)
    {
        if (message.Response) return;
        switch (message)
        {
            // The per-locomotive semaphore is not taken here, so broadcasts can update a
            // locomotive while one of its commands is in flight.
            case MarklinLocomotiveSpeedMessage { Speed: not null } value:
                foreach (var state in LocomotivesAt(value.LocId))
                {
                    Apply(state, value);
                    PublishLocomotive(state, "", CurrentLocomotiveContext());
                }
                break;
            case MarklinLocomotiveDirectionMessage { Direction: not null } value:
                foreach (var state in LocomotivesAt(value.LocId))
                {
                    Apply(state, value);
                    PublishLocomotive(state, "", CurrentLocomotiveContext());
                }
                break;
            case MarklinLocomotiveFunctionMessage { Value: not null } value:
                foreach (var state in LocomotivesAt(value.LocId))
                {
                    Apply(state, value);
                    PublishLocomotive(state, "", CurrentLocomotiveContext());
                }
                break;
            case MarklinAccessorySwitchMessage value:
                ApplyAccessory(value);
                break;
            case MarklinSystemMessage { Subcommand: MarklinSystemSubcommand.Stop or MarklinSystemSubcommand.Go or MarklinSystemSubcommand.Halt or MarklinSystemSubcommand.Overload }:
                PublishSystem(connection.Current?.SystemState ?? MarklinSystemState.Unknown, "", CurrentSystemContext());
                break;
            case MarklinS88EventMessage value:
                PublishS88(value);
                break;
            case MarklinS88PollingMessage { State: not null } value:
                PublishS88Poll(value);
                break;
        }
    }

    /// <summary>
    /// Decodes the raw speed into the cached normalized value. Only a positive speed clears the
    /// emergency flag, so a reported 0 after an emergency stop keeps it set.
    /// </summary>
    private static void Apply(LocomotiveState state, MarklinLocomotiveSpeedMessage value)
    {
        if (value.Speed is { } speed)
        {
            state.Speed = MarklinSpeedCodec.Decode(speed);
            if (state.Speed > 0) state.EmergencyStopped = false;
        }
    }

    private static void Apply(LocomotiveState state, MarklinLocomotiveDirectionMessage value)
    {
        // A direction value other than Forward or Reverse leaves the cached direction unchanged.
        state.Direction = value.Direction switch
        {
            MarklinLocomotiveDirection.Forward => LocomotiveDirection.Forward,
            MarklinLocomotiveDirection.Reverse => LocomotiveDirection.Reverse,
            _ => state.Direction
        };
    }

    private static void Apply(LocomotiveState state, MarklinLocomotiveFunctionMessage value)
    {
        if (value.Value.HasValue) state.Functions[value.FunctionNumber] = value.On;
    }

    /// <summary>
    /// Decodes the message's LocId into a protocol and address and ignores it when the protocol is
    /// Unknown. Every accessory whose protocol matches and which uses that address in any mapping
    /// is updated. A nonzero Position is recorded as closed. Matches are copied under gate and then
    /// updated and published outside it.
    /// </summary>
    private void ApplyAccessory(MarklinAccessorySwitchMessage value)
    {
        var decoded = MarklinAccessoryAddressCodec.Decode(value.LocId);
        if (decoded.Protocol == MarklinLocomotiveProtocol.Unknown)
            return;
        AccessoryState[] matches;
        lock (gate)
            matches = [.. accessories.Values.Where(state =>
                AccessoryProtocol(state.Definition.DecoderProtocol) == decoded.Protocol &&
                state.Definition.StateMappings
                    .SelectMany(mapping => mapping.OutputCommands)
                    .Any(output => output.Address == decoded.Address))];
        foreach (var state in matches)
        {
            state.Outputs[decoded.Address] = value.Position != 0;
            ResolveAccessoryState(state);
            PublishAccessory(state, "", CurrentAccessoryContext());
        }
    }

    /// <summary>
    /// Picks the first mapping, in definition order, whose every output address has a recorded
    /// value equal to its Closed flag. Example: "straight" needs address 5 open and "diverging"
    /// needs 5 closed; after a report of 5 closed, Outputs[5] is true and the state becomes
    /// "diverging". With no full match the name falls back to "unknown".
    /// </summary>
    private static void ResolveAccessoryState(AccessoryState state)
    {
        var mapping = state.Definition.StateMappings.FirstOrDefault(value =>
            value.OutputCommands.All(output =>
                state.Outputs.TryGetValue(output.Address, out var current) &&
                current == output.Closed));
        state.State = mapping?.State ?? "unknown";
    }

    private void PublishS88(MarklinS88EventMessage value)
    {
        lock (gate)
            feedback[(value.DeviceIdentifier, value.ContactIdentifier)] = value.Occupied;
        // The module reference shows DeviceIdentifier as four hex digits, while the polled path
        // below uses eight digits of the full DeviceUid.
        PublishFeedback($"s88:{value.DeviceIdentifier:X4}", value.ContactIdentifier, value.Occupied);
    }

    /// <summary>
    /// Expands one 16-bit poll word into 16 port updates, where bit i is port Module*16+i+1 and a
    /// null Module counts as 0. Example: Module 2 and State 0x0009 mark ports 33 and 36 occupied
    /// and ports 34, 35 and 37 through 48 free. The dictionary key keeps only the low 16 bits of
    /// DeviceUid.
    /// </summary>
    private void PublishS88Poll(MarklinS88PollingMessage value)
    {
        for (var i = 0; i < 16; i++)
        {
            var port = value.Module.GetValueOrDefault() * 16 + i + 1;
            var occupied = (value.State!.Value & (1 << i)) != 0;
            lock (gate)
                feedback[((ushort)(value.DeviceUid & 0xffff), port)] = occupied;
            PublishFeedback($"s88:{value.DeviceUid:X8}", port, occupied);
        }
    }

    /// <summary>
    /// Rebuilds the LocId index from scratch under gate, adding only available entries. A
    /// locomotive whose entry became unavailable drops out of the index but keeps the Entry it had
    /// before.
    /// </summary>
    private void ReindexLocomotives()
    {
        lock (gate)
        {
            locomotivesByLocId.Clear();
            foreach (var state in locomotives.Values)
            {
                if (registry.TryResolve(state.Id, out var entry) && entry.Available)
                {
                    state.Entry = entry;
                    if (!locomotivesByLocId.TryGetValue(entry.LocId, out var values))
                        locomotivesByLocId[entry.LocId] = values = [];
                    values.Add(state);
                }
            }
        }
    }

    /// <summary>
    /// Returns a copy so callers can apply and publish outside the lock. An unknown LocId gives an
    /// empty array.
    /// </summary>
    private LocomotiveState[] LocomotivesAt(uint locId)
    {
        lock (gate)
            return locomotivesByLocId.GetValueOrDefault(locId)?.ToArray() ?? [];
    }

    private bool TryLocomotive(Guid id, out LocomotiveState state)
    {
        lock (gate) return locomotives.TryGetValue(id, out state!);
    }

    private bool TryAccessory(Guid id, out AccessoryState state)
    {
        lock (gate) return accessories.TryGetValue(id, out state!);
    }

    private string CurrentLocomotiveContext()
    {
        lock (gate) return locomotiveContext;
    }

    private string CurrentAccessoryContext()
    {
        lock (gate) return accessoryContext;
    }

    private string CurrentSystemContext()
    {
        lock (gate) return systemContext;
    }

    /// <summary>
    /// Only a session in the Online health state counts. Any other state, or no session, throws
    /// IOException, which the executors report as "marklin-command-failed".
    /// </summary>
    private MarklinSession RequireSession()
    {
        var session = connection.Current;
        return session is { Health: MarklinSessionHealth.Online } ? session :
            throw new IOException("Märklin station is not online.");
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace, so " MM2 " maps to Motorola. Any other
    /// value throws ArgumentException, which FailureReason turns into "invalid-binding".
    /// </summary>
    private static MarklinLocomotiveProtocol AccessoryProtocol(string protocol)
        => protocol.Trim().ToLowerInvariant() switch
        {
            "dcc" => MarklinLocomotiveProtocol.Dcc,
            "motorola" or "mm" or "mm2" => MarklinLocomotiveProtocol.Motorola,
            _ => throw new ArgumentException("Märklin accessory protocol must be DCC or Motorola/MM2.")
        };

    /// <summary>
    /// Selects the exceptions that are turned into failure messages or logged in place. Derived
    /// types match too, for example ArgumentOutOfRangeException through ArgumentException.
    /// OperationCanceledException is not listed, so shutdown cancellation passes through to
    /// ObserveAsync.
    /// </summary>
    private static bool Handled(Exception exception)
        => exception is IOException or SocketException or TimeoutException or
            MarklinCanProtocolException or InvalidOperationException or
            InvalidDataException or ArgumentException or NotSupportedException;

    /// <summary>
    /// Arms are checked in order, and each pattern also matches derived types. Only
    /// InvalidOperationException messages starting with "mfx", compared without regard to case, get
    /// their own reason; everything else, including IOException, falls to the generic reason.
    /// </summary>
    private static string FailureReason(Exception exception) => exception switch
    {
        TimeoutException => "marklin-timeout",
        NotSupportedException => "unsupported-capability",
        ArgumentException => "invalid-binding",
        InvalidOperationException value when value.Message.StartsWith("mfx", StringComparison.OrdinalIgnoreCase) => "mfx-binding-unavailable",
        _ => "marklin-command-failed"
    };

    /// <summary>
    /// Fire-and-forget. The discarded ObserveAsync task makes sure an exception from the background
    /// work is logged and not left unobserved.
    /// </summary>
    private void Run(Task task)
    {
        _ = ObserveAsync(task);
    }

    private async Task ObserveAsync(Task task)
    {
        // Cancellation is ignored silently only while the host is stopping; at any other time it
        // is logged like any other failure.
        try { await task; }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            logger.LogWarning(
                "Märklin background operation failed ({ErrorType})",
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// A null session is published as Offline, with the endpoint built from configured options.
    /// Otherwise the session's own remote and listen endpoints are used. Reason is empty only when
    /// the session is Online; otherwise it is "marklin-" plus the health name in lower case, for
    /// example "marklin-offline".
    /// </summary>
    private void PublishHardware(MarklinSession? session)
    {
        var health = session?.Health ?? MarklinSessionHealth.Offline;
        Publish(new AdapterMessage
        {
            HardwareConnectionChanged = new HardwareConnectionObservation
            {
                Available = health == MarklinSessionHealth.Online,
                State = health.ToString().ToLowerInvariant(),
                Reason = health == MarklinSessionHealth.Online
                    ? ""
                    : $"marklin-{health.ToString().ToLowerInvariant()}",
                Endpoint = session is null
                    ? $"{options.Host}:{options.SendPort}/udp; {options.LocalBindAddress}:{options.ReceivePort}"
                    : $"{session.RemoteEndpoint}; listen {session.LocalEndpoint}",
                ProtocolVersion = "Märklin CAN 2.0 / UDP",
                ApplicationVersion = session is null ? "" : HighestVersion(session.Participants),
                HardwareVersion = session?.StationCapabilities.Variant.ToString() ?? "",
                TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds()
            }
        });
    }

    private void PublishLocomotive(LocomotiveState state, string commandId, string contextId)
    {
        Publish(new AdapterMessage
        {
            LocomotiveStateChanged = Observation(state, commandId, contextId)
        });
    }

    /// <summary>
    /// Every call increments the locomotive's Revision, including calls made while building a full
    /// snapshot. Functions are reported only for the definition's function numbers, each marked
    /// "observed" when cached and "unknown" when not.
    /// </summary>
    private LocomotiveObservation Observation(
        LocomotiveState state,
        string commandId,
        string contextId)
    {
        var observation = new LocomotiveObservation
        {
            LocomotiveId = state.Id.ToString(),
            Speed = state.Speed,
            Direction = state.Direction,
            EmergencyStopped = state.EmergencyStopped,
            Revision = ++state.Revision,
            CommandId = commandId,
            ContextId = contextId
        };
        foreach (var number in state.Definition.FunctionNumbers)
        {
            if (state.Functions.TryGetValue(number, out var value))
            {
                observation.Functions[number] = value;
                observation.FunctionConfidence[number] = "observed";
            }
            else observation.FunctionConfidence[number] = "unknown";
        }
        return observation;
    }

    private void PublishLocomotiveFailure(LocomotiveCommand command, string reason)
        => Publish(new AdapterMessage
        {
            LocomotiveCommandFailed = new LocomotiveCommandFailed
            {
                LocomotiveId = command.LocomotiveId,
                CommandId = command.CommandId,
                ContextId = command.ContextId,
                Reason = reason
            }
        });

    private void PublishAccessory(AccessoryState state, string commandId, string contextId)
        => Publish(new AdapterMessage { AccessoryStateChanged = AccessoryObservation(state, commandId, contextId) });

    /// <summary>
    /// Increments the accessory's Revision on each call, snapshots included, and stamps the current
    /// clock time.
    /// </summary>
    private AccessoryObservation AccessoryObservation(AccessoryState state, string commandId, string contextId)
        => new()
        {
            AccessoryId = state.Id.ToString(),
            ObservedState = state.State,
            Revision = ++state.Revision,
            TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
            CommandId = commandId,
            ContextId = contextId,
            ObservationSource = "marklin-can"
        };

    private void PublishAccessoryFailure(AccessoryCommand command, string reason)
        => Publish(new AdapterMessage
        {
            AccessoryCommandFailed = new AccessoryCommandFailed
            {
                AccessoryId = command.AccessoryId,
                CommandId = command.CommandId,
                ContextId = command.ContextId,
                Reason = reason
            }
        });

    private void PublishSystem(
        MarklinSystemState state,
        string commandId,
        string contextId)
    {
        // Station states without a direct counterpart, Overload among them, are published as
        // Unknown.
        var mapped = state switch
        {
            MarklinSystemState.Stop => DigitalSystemState.DigitalSystemTrackPowerOff,
            MarklinSystemState.Go => DigitalSystemState.DigitalSystemTrackPowerOn,
            MarklinSystemState.Halt => DigitalSystemState.DigitalSystemEmergencyIdle,
            MarklinSystemState.ShortCircuit => DigitalSystemState.DigitalSystemShortCircuit,
            _ => DigitalSystemState.Unknown
        };
        Publish(new AdapterMessage
        {
            DigitalSystemStateChanged = new DigitalSystemObservation
            {
                State = mapped,
                Revision = Interlocked.Increment(ref systemRevision),
                TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
                CommandId = commandId,
                ContextId = contextId
            }
        });
    }

    private void PublishFeedback(string module, int port, bool occupied)
        => Publish(new AdapterMessage
        {
            FeedbackStateChanged = new FeedbackObservation
            {
                ModuleReference = module,
                Port = port,
                Occupied = occupied,
                TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
                Revision = Interlocked.Increment(ref feedbackRevision)
            }
        });

    /// <summary>
    /// Maps a station roster item into the import format. Unrecognized protocols and symbols become
    /// "other", and missing speed steps become 0. Functions outside 0 through 31 are dropped. A
    /// Duration of -1 marks a function as momentary, and type 1 gets the "light" icon.
    /// </summary>
    private static AdapterRollingStockEntry ToImportEntry(MarklinRosterLocomotive value)
    {
        var entry = new AdapterRollingStockEntry
        {
            ExternalReference = value.ExternalReference,
            Name = value.Name,
            Address = value.Address,
            Protocol = value.Protocol switch
            {
                MarklinLocomotiveProtocol.Mfx => "mfx",
                MarklinLocomotiveProtocol.Dcc => "dcc",
                MarklinLocomotiveProtocol.Motorola => "motorola",
                _ => "other"
            },
            SpeedSteps = value.SpeedSteps ?? 0,
            LocomotiveType = value.Symbol switch
            {
                0 => "electric",
                1 => "diesel",
                2 => "steam",
                _ => "other"
            }
        };
        entry.Functions.AddRange(value.Functions
            .Where(function => function.Number is >= 0 and <= 31)
            .Select(function => new AdapterRollingStockFunction
            {
                FunctionNumber = function.Number,
                Description = $"Märklin function type {function.Type}",
                Momentary = function.Duration == -1,
                Name = $"F{function.Number}",
                IconKey = function.Type == 1 ? "light" : "generic"
            }));
        return entry;
    }

    /// <summary>
    /// Compares (Major, Minor) tuples, so 2.0 ranks above 1.9. An empty list yields an empty string
    /// instead of reaching MaxBy.
    /// </summary>
    private static string HighestVersion(IReadOnlyList<MarklinCanParticipant> participants)
        => participants.Count == 0
            ? ""
            : participants.MaxBy(value => (value.SoftwareVersion.Major, value.SoftwareVersion.Minor))!
                .SoftwareVersion.ToString();

    /// <summary>
    /// Stamps protocol version 1 on every outgoing message. The callback is read under gate but
    /// invoked outside it, so a slow or re-entrant consumer never holds the lock. With no callback
    /// connected, the message is dropped.
    /// </summary>
    private void Publish(AdapterMessage message)
    {
        message.ProtocolVersion = 1u;
        Action<AdapterMessage>? current;
        lock (gate) current = emit;
        current?.Invoke(message);
    }
}
