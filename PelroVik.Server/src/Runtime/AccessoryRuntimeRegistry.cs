/*
 * Holds the live control state of the active setup's accessories and passes commands between
 * callers and a single selected adapter transport. A single lock guards all state. Configure loads
 * accessory content, bindings and routes. Attach, Detach, SetHardwareAvailability and Tick track
 * adapter sessions and select a transport only when exactly one adapter is eligible. Selecting a
 * transport sends a full-state request, and the matching snapshot reply marks entries
 * synchronized. ApplyCore records a pending completion, then sends the command at once or queues
 * turnout moves for paced dispatch; Observe matches adapter replies to those commands. State
 * changes bump a shared revision and go out on a single-reader channel.
 */
using System.Text.Json;
using System.Threading.Channels;
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Server.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
namespace PelroVik.Server.Runtime;
/// <summary>
/// The setup DTO is built from the active snapshot at construction, so Snapshot reports a
/// placeholder until Configure marks content ready.
/// </summary>
public sealed class AccessoryRuntimeRegistry(IActiveSetupContext active, ContentMutation mutations, TimeProvider clock, IOptions<AccessoryRuntimeOptions> options, ILogger<AccessoryRuntimeRegistry> logger)
{
    private IActiveSetupContext activeContext = active;
    private ContentMutation contentMutations = mutations;
    private TimeProvider timeProvider = clock;
    private IOptions<AccessoryRuntimeOptions> runtimeOptions = options;
    private ILogger<AccessoryRuntimeRegistry> log = logger;
    /// <summary>
    /// The gate lock guards every mutable field below; entries is keyed by accessory id and holds
    /// only accessories that were active at the last Configure.
    /// </summary>
    private readonly object gate = new(); private readonly Dictionary<Guid, Entry> entries = [];
    private readonly Dictionary<Guid, Transport> transports = [];
    /// <summary>
    /// Keyed by adapter id and stores the session as well, so availability reports from an older
    /// session of the same adapter can be told apart and ignored.
    /// </summary>
    private readonly Dictionary<Guid, (AdapterSession Session, bool Available)> hardwareAvailability = [];
    /// <summary>
    /// Keeps both outstanding and finished commands, so a repeated CommandId can be answered from
    /// here; Finish trims finished ones beyond 4096.
    /// </summary>
    private readonly Dictionary<Guid, Pending> commands = [];
    /// <summary>
    /// completed is the FIFO of finished command ids that Finish uses to evict the oldest;
    /// turnoutQueue holds queued turnout commands in arrival order.
    /// </summary>
    private readonly Queue<Guid> completed = []; private readonly Queue<Guid> turnoutQueue = [];
    /// <summary>
    /// Holds the last dispatch time per pacing key (digital system id or adapter id), which
    /// DispatchNextTurnout compares against turnoutCommandIntervalMs.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> lastTurnoutDispatch = [];
    /// <summary>
    /// inFlightTurnout lets only one dispatched turnout command be outstanding at a time; a new one
    /// leaves only after it completes.
    /// </summary>
    private Guid? inFlightTurnout; private Guid? configuredDigitalSystemId; private int turnoutCommandIntervalMs = 100;
    private readonly Dictionary<Guid, RouteLease> routeLeases = [];
    private IReadOnlyList<AccessoryRouteDto> routes = [];
    /// <summary>
    /// contextId is stamped on every outgoing command and checked on every incoming message; it
    /// changes only when Configure sees a different track plan, so replies tied to the old plan are
    /// ignored.
    /// </summary>
    private ActiveSetupResponse setup = ContentMapping.ToDto(active.Snapshot); private Guid contextId = Guid.NewGuid();
    /// <summary>
    /// revision versions snapshots and entry updates, sequence numbers outgoing commands, and
    /// contentRevision records the content mutation revision seen by the last Configure.
    /// </summary>
    private Transport? selected; private bool contentReady; private bool rosterSyncPending; private long revision, sequence, contentRevision;
    /// <summary>
    /// syncCommand is non-null while a full-state request awaits its snapshot; syncDue is when Tick
    /// resends it.
    /// </summary>
    private Guid? syncCommand; private DateTimeOffset syncDue; private Guid? configuredAdapterId;
    /// <summary>
    /// Unbounded, so TryWrite under the lock never blocks; only one consumer may read it.
    /// </summary>
    public Channel<AccessoryNotification> Notifications { get; } = Channel.CreateUnbounded<AccessoryNotification>(new UnboundedChannelOptions { SingleReader = true });

    public AccessoryControlSnapshot Snapshot()
    {
        // Until content is configured for the currently active track plan, returns a placeholder
        // with the live runtime id and setup but no accessories, routes, adapter or leases, and
        // contentReady false.
        lock (gate) return !contentReady || activeContext.TrackPlanId != setup.Setup?.TrackPlanId ? new(activeContext.Snapshot.RuntimeId, contextId, revision, ContentMapping.ToDto(activeContext.Snapshot), [], [], null, false, null) : SnapshotCore();
    }
    /// <summary>
    /// Merges each entry's configured content with its current runtime state; the adapter id is
    /// reported as null while a full-state sync is outstanding, so clients see no usable adapter
    /// until it completes.
    /// </summary>
    private AccessoryControlSnapshot SnapshotCore() => new(setup.RuntimeId, contextId, revision, setup, entries.Values.Select(e => e.Content with { Runtime = e.State }).ToArray(),
        routes,
        syncCommand is null ? selected?.Session.AdapterId : null, contentReady,
        routeLeases.Values.Select(l => l.State).ToArray());
    public void Configure(ActiveSetupResponse next, IReadOnlyList<AccessoryDto> content,
        IReadOnlyList<AccessoryRouteDto> nextRoutes, Guid? adapterId = null,
        IReadOnlyDictionary<Guid, AccessoryDigitalBindingDto>? bindings = null, int turnoutCommandIntervalMs = 100, Guid? digitalSystemId = null)
    {
        // Allowed range is 0 to 5000 ms; 0 turns off turnout queueing in ApplyCore, so turnout
        // moves are sent at once.
        ArgumentOutOfRangeException.ThrowIfNegative(turnoutCommandIntervalMs);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(turnoutCommandIntervalMs, 5000);
        lock (gate)
        {
            // A configuration for a runtime id or revision that no longer matches the active
            // snapshot is dropped, so a late call for an older revision cannot overwrite newer
            // content.
            if (next.RuntimeId != activeContext.Snapshot.RuntimeId || next.Revision != activeContext.Snapshot.Revision) return;
            var replaced = next.Setup?.TrackPlanId != setup.Setup?.TrackPlanId;
            // Commands in flight were built for the previous setup, adapter or digital system, so
            // they are failed rather than left to match replies from the new one.
            if (next.Setup?.Id != setup.Setup?.Id || configuredAdapterId != adapterId || configuredDigitalSystemId != digitalSystemId) FailPending("context_changed");
            // A lease survives only if the setup and adapter are unchanged and its route, each
            // step's accessory content and each digital binding serialize to the same JSON as
            // before; any difference, or a step accessory missing from entries, releases it.
            foreach (var lease in routeLeases.Values.ToArray())
            {
                if (next.Setup?.Id == setup.Setup?.Id && configuredAdapterId == adapterId &&
                    JsonSerializer.Serialize(nextRoutes.FirstOrDefault(r => r.Id == lease.Route.Id)) == JsonSerializer.Serialize(lease.Route) &&
                    lease.Route.Commands.All(c => entries.TryGetValue(c.AccessoryId, out var e) && JsonSerializer.Serialize(content.FirstOrDefault(a => a.Id == c.AccessoryId)) == JsonSerializer.Serialize(e.Content.Data) &&
                        JsonSerializer.Serialize(bindings?.GetValueOrDefault(c.AccessoryId)) == JsonSerializer.Serialize(e.Content.DigitalBinding))) continue;
                ReleaseRouteCore(lease.State.ExecutionId);
            }
            // A different track plan discards all entries and command history and issues a new
            // contextId, so adapter messages for the old plan fail the context check in Observe.
            if (replaced)
            {
                FailPending("context_changed"); entries.Clear(); commands.Clear(); completed.Clear();
                contextId = Guid.NewGuid();
            }
            // Tracks whether the adapter's accessory roster is out of date and needs a new
            // full-state request.
            var hardwareReplaced = replaced || configuredAdapterId != adapterId;
            configuredAdapterId = adapterId; configuredDigitalSystemId = digitalSystemId;
            this.turnoutCommandIntervalMs = turnoutCommandIntervalMs;
            // From here on, a content mutation revision different from contentRevision makes
            // ValidateContext and DispatchNextTurnout refuse work until Configure runs again.
            setup = next; contentReady = true; contentRevision = contentMutations.Revision; routes = nextRoutes;
            var ids = content.Where(a => a.Data.Active).Select(a => a.Id).ToHashSet();
            // Accessories no longer present or no longer active lose their pending commands and
            // their entry.
            foreach (var id in entries.Keys.Where(id => !ids.Contains(id)).ToArray())
            {
                FailPending("configuration_changed", id);
                entries.Remove(id); hardwareReplaced = true;
            }
            foreach (var accessory in content.Where(a => a.Data.Active))
            {
                if (!entries.TryGetValue(accessory.Id, out var existing))
                {
                    // New entries start unknown and unavailable; Entry defaults
                    // NeedsSynchronization to true, so they reject commands until a full-state
                    // snapshot covers them.
                    entries[accessory.Id] = new(new(accessory, new(accessory.Id, "unknown", "unknown", "unavailable", ++revision, null, null, "idle", null, "unknown", null), bindings?.GetValueOrDefault(accessory.Id)));
                    hardwareReplaced = true;
                    continue;
                }
                // Changes to allowed states, addresses, state mappings or digital binding alter
                // what the adapter outputs, so the entry is reset and must resynchronize; other
                // content changes only replace the content and keep the runtime state.
                if (!existing.Content.Data.AllowedStates.SequenceEqual(accessory.AllowedStates) ||
                         !(existing.Content.Data.Data.Addresses ?? []).SequenceEqual(accessory.Data.Addresses ?? []) ||
                         JsonSerializer.Serialize(existing.Content.Data.Data.StateMappings) != JsonSerializer.Serialize(accessory.Data.StateMappings) ||
                         JsonSerializer.Serialize(existing.Content.DigitalBinding) != JsonSerializer.Serialize(bindings?.GetValueOrDefault(accessory.Id)))
                {
                    // ObservedRevision -1 makes the next observation acceptable whatever revision
                    // the adapter restarts from.
                    FailPending("configuration_changed", accessory.Id); existing.ObservedRevision = -1;
                    existing.LatestCommand = null; existing.NeedsSynchronization = true;
                    Update(existing, existing.State with { DesiredState = "unknown", ObservedState = "unknown", ObservationSource = "unknown", Availability = "unavailable", CommandStatus = "idle", Error = null });
                    hardwareReplaced = true;
                }
                // Content is replaced while the current runtime state is carried over.
                existing.Content = new(accessory, existing.State, bindings?.GetValueOrDefault(accessory.Id));
            }
            revision++;
            // RequestFullState fails every pending command, so when commands are still awaiting
            // feedback the resync is deferred through rosterSyncPending and Tick issues it once
            // they settle.
            if (hardwareReplaced && selected is not null)
            {
                rosterSyncPending = true;
                if (!commands.Values.Any(p => !p.Completion.Task.IsCompleted)) RequestFullState();
            }
            Notifications.Writer.TryWrite(new(SnapshotCore(), null, false));
        }
    }
    /// <summary>
    /// Registers or replaces the transport for this adapter id and marks it available; it does not
    /// select it, because selection happens in Tick.
    /// </summary>
    public void Attach(AdapterSession session, Action<AccessoryCommand> send)
    {
        lock (gate)
        {
            transports[session.AdapterId] = new(session, send);
            hardwareAvailability[session.AdapterId] = (session, true);
        }
    }
    public void Detach(AdapterSession session)
    {
        // Removes entries only if they still belong to this exact session, so a late detach of an
        // old session cannot remove a newer reattached one.
        lock (gate) { if (transports.TryGetValue(session.AdapterId, out var value) && value.Session == session) transports.Remove(session.AdapterId);
            if (hardwareAvailability.TryGetValue(session.AdapterId, out var availability) && availability.Session == session) hardwareAvailability.Remove(session.AdapterId);
            if (selected?.Session == session) Select(null); }
    }
    public void SetHardwareAvailability(AdapterSession session, bool available)
    {
        lock (gate)
        {
            // Reports for an unregistered adapter or a superseded session are ignored.
            if (!transports.TryGetValue(session.AdapterId, out var transport) || transport.Session != session) return;
            var previousAvailable = hardwareAvailability.TryGetValue(session.AdapterId, out var previous) && previous.Session == session && previous.Available;
            hardwareAvailability[session.AdapterId] = (session, available);
            // Only the selected session affects commands: losing hardware deselects it, and
            // regaining it after an unavailable report requests a full resync.
            if (selected?.Session != session) return;
            if (!available) Select(null);
            else if (!previousAvailable) RequestFullState();
        }
    }
    /// <summary>
    /// Called periodically to reselect the transport, expire timed-out commands, retry or start
    /// synchronization, and pump the turnout queue.
    /// </summary>
    public void Tick(IReadOnlyList<AdapterStatus> adapters)
    {
        lock (gate)
        {
            // A transport is chosen only when exactly one eligible adapter speaks accessory
            // protocol version 1 and has an attached transport; zero or several candidates yield
            // null, which deselects.
            Transport? transport = adapters.Where(a => IsEligibleAdapter(a) && a.Capabilities?.AccessoryProtocolVersion == 1 &&
                (!hardwareAvailability.TryGetValue(a.AdapterId, out var availability) || availability.Available)).ToArray() is { Length: 1 } target ? this.transports.GetValueOrDefault(target[0].AdapterId) : null;
            if (transport != selected) Select(transport);
            var now = timeProvider.GetUtcNow();
            // Queued turnout commands have no Due until they are dispatched, so waiting in the
            // queue does not count toward their timeout.
            foreach (var pending in commands.Values.Where(p => !p.Completion.Task.IsCompleted && p.Due is { } due && due <= now).ToArray())
            {
                Finish(pending.Request.CommandId, false, "timeout");
                log.LogWarning("Accessory command timed out: {AccessoryId}, command {CommandId}", pending.Request.AccessoryId, pending.Request.CommandId);
                if (entries.TryGetValue(pending.Request.AccessoryId, out var entry) && entry.LatestCommand == pending.Request.CommandId)
                    Update(entry, entry.State with { CommandStatus = "timed-out", Error = "timeout" });
            }
            // An unanswered full-state request is resent after syncDue; otherwise a deferred
            // roster resync starts once no command is awaiting feedback.
            if (selected is not null && syncCommand is { } && now >= syncDue) RequestFullState();
            else if (selected is not null && syncCommand is null && rosterSyncPending &&
                !commands.Values.Any(p => !p.Completion.Task.IsCompleted)) RequestFullState();
            // Pumping the queue here lets a turnout command held back by pacing leave once its
            // interval has passed, even without new requests.
            DispatchNextTurnout();
        }
    }
    private void Select(Transport? transport)
    {
        // Changing transport fails every pending command and drops any outstanding sync, because
        // replies from the old transport can no longer arrive.
        if (transport == selected) return; FailPending("unavailable"); selected = transport; syncCommand = null;
        // All entries become unavailable with their history reset, and the availability flag on
        // each notification marks this as an availability change.
        foreach (var entry in entries.Values) { entry.ObservedRevision = -1; entry.LatestCommand = null; Update(entry, entry.State with { Availability = "unavailable", CommandStatus = "idle", Error = null }, true); }
        log.LogInformation("Accessory availability changed: adapter {AdapterId}", selected?.Session.AdapterId);
        if (selected is not null && contentReady) RequestFullState();
        Notifications.Writer.TryWrite(new(SnapshotCore(), null, false));
    }
    /// <summary>
    /// Asks the selected adapter for the state of every entry and sends the full accessory
    /// definitions with it; while the request is outstanding, incremental observations and new
    /// commands are refused.
    /// </summary>
    private void RequestFullState()
    {
        if (selected is null) return;
        rosterSyncPending = false;
        // Pending commands are failed because the snapshot replaces all known state; this is why
        // Configure defers resync while commands are in flight.
        FailPending("resynchronized");
        // A roster-wide request, so it carries an empty accessory id.
        var command = NewCommand(AccessoryCommandKind.RequestAccessoryFullState, Guid.NewGuid(), Guid.Empty);
        command.Accessories.AddRange(entries.Values.Select(e =>
        {
            var definition = new AccessoryDefinition
            {
                AccessoryId = e.State.AccessoryId.ToString(),
                AccessoryType = e.Content.Data.Data.AccessoryType,
                TurnoutType = e.Content.Data.Data.TurnoutType ?? "",
                ExternalReference = e.Content.DigitalBinding?.ExternalReference ?? ""
                , DecoderProtocol = e.Content.DigitalBinding?.Protocol ?? "dcc"
            };
            definition.AllowedStates.AddRange(e.Content.Data.AllowedStates);
            // Mappings from the accessory's own content take precedence over those from its
            // digital binding; with neither, defaults are generated only when no adapter id is
            // configured.
            var mappings = e.Content.Data.Data.StateMappings ?? e.Content.DigitalBinding?.StateMappings;
            if (mappings is not null)
            {
                foreach (var mapping in mappings)
                {
                    var value = new AccessoryStateMapping { State = mapping.State };
                    value.OutputCommands.AddRange(mapping.OutputCommands.Select(command =>
                        new AccessoryOutputCommand
                        {
                            Address = command.Address,
                            Closed = command.Closed,
                            Active = command.Active
                        }));
                    definition.StateMappings.Add(value);
                }
            }
            else if (configuredAdapterId is null) AddStateMappings(definition, e.Content.Data);
            return definition;
        }));
        // Observe accepts a snapshot only when it echoes this command id, and Tick resends after
        // SyncRetryMs if none arrives.
        syncCommand = Guid.Parse(command.CommandId);
        syncDue = timeProvider.GetUtcNow().AddMilliseconds(runtimeOptions.Value.SyncRetryMs);
        selected.Send(command);
    }

    /// <summary>
    /// Builds a default mapping for each allowed state, with one output command per address ordered
    /// by Index; the state name picks a closed pattern, and addresses beyond the pattern reuse its
    /// last value.
    /// </summary>
    private static void AddStateMappings(AccessoryDefinition definition, AccessoryDto accessory)
    {
        var addresses = (accessory.Data.Addresses ?? [])
            .OrderBy(address => address.Index).ToArray();
        foreach (var state in accessory.AllowedStates)
        {
            var mapping = new AccessoryStateMapping { State = state };
            // Example: "left" with three addresses gives closed false, true, true, because index 2
            // is clamped to the pattern's last element; an unrecognised state sets every output
            // closed.
            var closed = state switch
            {
                "straight" or "off" or "stop" => [true, true],
                "diverging" or "on" or "proceed" or "cross" => [false, false],
                "left" or "diverging-left" => [false, true],
                "right" or "diverging-right" => [true, false],
                _ => Array.Empty<bool>()
            };
            for (var index = 0; index < addresses.Length; index++)
                mapping.OutputCommands.Add(new AccessoryOutputCommand
                {
                    Address = addresses[index].Address,
                    Closed = closed.Length == 0 || closed[Math.Min(index, closed.Length - 1)],
                    Active = true
                });
            definition.StateMappings.Add(mapping);
        }
    }

    /// <summary>
    /// Entry point for commands that are not part of a route activation.
    /// </summary>
    public AccessoryCommandTicket Apply(AccessoryCommandKind kind, AccessoryCommandRequest request) =>
        ApplyCore(kind, request, null);
    /// <summary>
    /// Commands reported by the adapter are replayed as local requests, but only from the selected
    /// session with the current context and well-formed ids; anything else is ignored, and the
    /// method always returns true.
    /// </summary>
    public bool ApplyExternal(AdapterSession session, AccessoryCommand command)
    {
        lock (gate)
        {
            if (selected?.Session != session || command.ContextId != contextId.ToString() ||
                !Guid.TryParse(command.CommandId, out var id) || !Guid.TryParse(command.AccessoryId, out var accessory)) return true;
            // Apply takes the gate again, which is allowed because a lock is re-entrant on the
            // same thread; rejections are logged, not propagated.
            try { Apply(command.Kind, new(id, accessory, command.TargetState, contextId, null)); }
            catch (ContentException error) { log.LogWarning("External accessory command {CommandId} from adapter {AdapterId} was rejected: {Error}", command.CommandId, session.AdapterId, error.Message); }
            return true;
        }
    }

    /// <summary>
    /// Used for route steps; the execution id ties the command to a route lease that ApplyCore
    /// checks.
    /// </summary>
    internal AccessoryCommandTicket ApplyRoute(AccessoryCommandRequest request, Guid executionId) =>
        ApplyCore(AccessoryCommandKind.SetAccessoryState, request, executionId);
    private AccessoryCommandTicket ApplyCore(AccessoryCommandKind kind, AccessoryCommandRequest request, Guid? executionId)
    {
        lock (gate)
        {
            // Also guarantees a selected, synchronized transport, which the selected! dereferences
            // below rely on.
            ValidateContext(request.ContextId);
            if (request.CommandId == Guid.Empty) throw new ContentException(400, "invalid_command", "CommandId must be a UUID.");
            // A retried CommandId with the same kind and an equal request returns the original
            // completion, even after the command finished, until it is evicted; any difference is
            // a conflict.
            if (commands.TryGetValue(request.CommandId, out var existing))
            {
                if (existing.Kind != kind || existing.Request != request) throw new ContentException(409, "command_conflict", "CommandId is already in use.");
                return new(new(request.CommandId, true), existing.Completion.Task);
            }
            if (!entries.TryGetValue(request.AccessoryId, out var entry)) throw ContentException.Missing();
            // Refused until a full-state snapshot has confirmed this accessory's output mapping.
            if (entry.NeedsSynchronization) throw new ContentException(503, "unavailable", "The accessory output mapping is awaiting synchronization.");
            // A route step is accepted only while its lease exists and the route still contains
            // this exact accessory and target state.
            if (executionId is { } execution && (!routeLeases.TryGetValue(execution, out var lease) || !lease.Route.Commands.Any(c => c.AccessoryId == request.AccessoryId && c.TargetState == request.TargetState))) throw new ContentException(409, "route_changed", "The route activation has ended.");
            // A turnout held by another (or a non-activation) route must reject
            // every command, including one from the holder without an execution.
            if (kind == AccessoryCommandKind.SetAccessoryState && entry.State.LockedByRouteId is { } holder && (executionId is null || routeLeases[executionId.Value].Route.Id != holder))
                throw new ContentException(409, "accessory_locked", "This turnout is locked by an active route.");
            // Only set and read commands are accepted, and a set must target one of the
            // accessory's allowed states.
            if (kind is not (AccessoryCommandKind.SetAccessoryState or AccessoryCommandKind.RequestAccessoryState) ||
                kind == AccessoryCommandKind.SetAccessoryState && !entry.Content.Data.AllowedStates.Contains(request.TargetState))
                throw new ContentException(400, "invalid_state", "This accessory does not support that position.");
            // Caps outstanding commands at 4096; finished ones do not count toward the cap.
            if (commands.Values.Count(p => !p.Completion.Task.IsCompleted) >= 4096) throw new ContentException(503, "busy", "Too many accessory commands are awaiting feedback.");
            // Continuations run asynchronously, so code awaiting the ticket does not run inside
            // the lock when Finish completes it.
            var completion = new TaskCompletionSource<AccessoryCommandOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
            var command = NewCommand(kind, request.CommandId, request.AccessoryId);
            command.TargetState = request.TargetState ?? "";
            // Turnout moves are queued for pacing when an interval is configured; reads and other
            // accessory types are sent immediately.
            var queued = kind == AccessoryCommandKind.SetAccessoryState && entry.Content.Data.Data.AccessoryType == "turnout" &&
                turnoutCommandIntervalMs > 0;
            // Queued commands get no timeout yet and keep the built command and the session they
            // were made for, so DispatchNextTurnout can send them later or drop them if the
            // session changed.
            commands[request.CommandId] = new(kind, request, queued ? null : timeProvider.GetUtcNow().AddMilliseconds(runtimeOptions.Value.CommandTimeoutMs), completion, queued ? command : null, executionId, selected!.Session);
            entry.LatestCommand = request.CommandId;
            // Only set commands change the desired state; a read leaves it as it was.
            Update(entry, entry.State with { DesiredState = kind == AccessoryCommandKind.SetAccessoryState ? request.TargetState : entry.State.DesiredState, LastCommandUtc = timeProvider.GetUtcNow(), CommandStatus = "pending", Error = null });
            if (queued)
            {
                turnoutQueue.Enqueue(request.CommandId);
                DispatchNextTurnout();
            }
            else selected!.Send(command);
            log.LogDebug("Accessory command {Kind}: {AccessoryId} -> {Target}, command {CommandId}", kind, request.AccessoryId, request.TargetState, request.CommandId);
            return new(new(request.CommandId, true), completion.Task);
        }
    }

    /// <summary>
    /// Sends at most one queued turnout command, under the same context conditions as
    /// ValidateContext and only while no sync is outstanding.
    /// </summary>
    private void DispatchNextTurnout()
    {
        if (selected is null || syncCommand is not null || !contentReady ||
            activeContext.TrackPlanId != setup.Setup?.TrackPlanId || activeContext.Snapshot.Revision != setup.Revision ||
            contentMutations.Revision != contentRevision) return;
        // Waits while the previously dispatched turnout command has neither completed nor been
        // evicted.
        if (inFlightTurnout is { } current && commands.TryGetValue(current, out var running) && !running.Completion.Task.IsCompleted) return;
        inFlightTurnout = null;
        Guid candidate; Pending? command;
        while (true)
        {
            if (!turnoutQueue.TryPeek(out candidate)) return;
            // Queue heads that are unknown or already finished, for example failed by FailPending,
            // are discarded.
            if (!commands.TryGetValue(candidate, out command) || command.Completion.Task.IsCompleted)
            { turnoutQueue.Dequeue(); continue; }
            if (command.Session == selected.Session && command.Queued?.ContextId == contextId.ToString() &&
                (command.ExecutionId is not { } execution || routeLeases.ContainsKey(execution))) break;
            // A command queued for a closed/restarted/replaced transport must
            // not be sent to a later, reattached generation.
            turnoutQueue.Dequeue(); Finish(candidate, false, "context_changed");
            if (entries.TryGetValue(command.Request.AccessoryId, out var entry) && entry.LatestCommand == candidate)
                Update(entry, entry.State with { CommandStatus = "failed", Error = "context_changed" });
        }
        // Turnouts on the same configured digital system share one spacing timer; without one,
        // pacing is per adapter.
        var dispatchKey = configuredDigitalSystemId ?? selected.Session.AdapterId;
        var currentTime = timeProvider.GetUtcNow();
        // Example: with a 100 ms interval and the last dispatch at t=1000 ms, a call at t=1050 ms
        // returns and leaves the command queued for a later Tick.
        if (lastTurnoutDispatch.TryGetValue(dispatchKey, out var last) && currentTime < last.AddMilliseconds(turnoutCommandIntervalMs)) return;
        turnoutQueue.Dequeue();
        // The timeout starts only when the command is actually sent, and clearing Queued marks it
        // as dispatched.
        commands[candidate] = command with { Due = currentTime.AddMilliseconds(runtimeOptions.Value.CommandTimeoutMs), Queued = null };
        inFlightTurnout = candidate; lastTurnoutDispatch[dispatchKey] = currentTime; selected.Send(command.Queued!);
    }
    /// <summary>
    /// Rejects work when content is not loaded, the active plan, revision or content has drifted
    /// from the configuration, or the caller's context id is outdated; passing false for
    /// requireAvailable skips the adapter check.
    /// </summary>
    private void ValidateContext(Guid? expected, bool requireAvailable = true)
    {
        if (!contentReady || activeContext.TrackPlanId is null || activeContext.TrackPlanId != setup.Setup?.TrackPlanId || activeContext.Snapshot.Revision != setup.Revision ||
            contentMutations.Revision != contentRevision || expected is not null && expected != contextId)
            throw new ContentException(409, "control_context", "The active accessory context has changed or is loading.");
        if (requireAvailable && (selected is null || syncCommand is not null)) throw new ContentException(503, "unavailable", "A synchronized accessory adapter is required.");
    }
    /// <summary>
    /// Validates the context and returns the full snapshot in one locked step, so route code plans
    /// against a consistent view.
    /// </summary>
    public AccessoryControlSnapshot ForRoute(Guid? expected, bool requireAvailable = true)
    {
        lock (gate) { ValidateContext(expected, requireAvailable); return SnapshotCore(); }
    }
    /// <summary>
    /// Reserves a route: every step is checked first, then the route's turnouts are locked and a
    /// lease in status "setting" is recorded under the execution id.
    /// </summary>
    internal void BeginRoute(AccessoryRouteDto route, Guid executionId, Guid expected)
    {
        lock (gate)
        {
            ValidateContext(expected);
            // The route must still be one of the configured routes and must not already hold a
            // lease.
            if (!routes.Contains(route) || routeLeases.Any(l => l.Value.Route.Id == route.Id))
                throw new ContentException(409, "route_running", "The route is already active or has changed.");
            // Validate every step before reserving a lock, so a route against
            // an undeclared/incompatible turnout is refused whole and a turnout
            // locked by another route is never reported as locked by this one.
            var locks = new HashSet<Guid>();
            foreach (var step in route.Commands)
            {
                if (!entries.TryGetValue(step.AccessoryId, out var entry) || entry.State.Availability != "available" ||
                    !entry.Content.Data.AllowedStates.Contains(step.TargetState))
                    throw new ContentException(409, "route_unavailable", "A route accessory is unavailable or incompatible.");
                // Any step's accessory locked by another route refuses the whole route, whatever
                // its type.
                if (entry.State.LockedByRouteId is not null)
                    throw new ContentException(409, "accessory_locked", "A turnout is already locked by another route.");
                // Only turnouts are locked, and a turnout with a command still awaiting feedback
                // cannot join a route.
                if (entry.Content.Data.Data.AccessoryType == "turnout")
                {
                    if (commands.Values.Any(p => p.Request.AccessoryId == step.AccessoryId && !p.Completion.Task.IsCompleted))
                        throw new ContentException(409, "accessory_busy", "A turnout is still awaiting command feedback.");
                    locks.Add(step.AccessoryId);
                }
            }
            routeLeases.Add(executionId, new(route, new(route.Id, executionId, "setting"), locks));
            foreach (var accessory in locks) Update(entries[accessory], entries[accessory].State with { LockedByRouteId = route.Id });
            PublishRoutes();
        }
    }
    /// <summary>
    /// A route that cannot be toggled releases its turnouts as soon as it finishes; a toggleable
    /// one keeps them with status "on" or "failed" until DisableRoute.
    /// </summary>
    internal void FinishRoute(Guid executionId, bool success)
    {
        lock (gate)
        {
            if (!routeLeases.TryGetValue(executionId, out var lease)) return;
            if (!lease.Route.Toggleable) ReleaseRouteCore(executionId);
            else routeLeases[executionId] = lease with { State = lease.State with { Status = success ? "on" : "failed" } };
            PublishRoutes();
        }
    }
    internal void DisableRoute(Guid executionId, Guid expected)
    {
        lock (gate)
        {
            // Works without an available adapter, so a held route can be released while the
            // hardware is down.
            ValidateContext(expected, false);
            // A lease still in "setting" may have step commands in flight, so releasing it is
            // refused.
            if (routeLeases.TryGetValue(executionId, out var lease) && lease.State.Status == "setting")
                throw new ContentException(409, "route_running", "Wait for the pending route commands before releasing its turnouts.");
            ReleaseRouteCore(executionId);
            PublishRoutes();
        }
    }
    private void ReleaseRouteCore(Guid executionId)
    {
        // Only clear locks still held by this route; never steal a turnout that
        // another route now owns (release may also run after a context swap).
        if (!routeLeases.Remove(executionId, out var lease)) return;
        foreach (var accessory in lease.Turnouts)
            if (entries.TryGetValue(accessory, out var entry) && entry.State.LockedByRouteId == lease.Route.Id)
                Update(entry, entry.State with { LockedByRouteId = null });
    }
    /// <summary>
    /// Route lease changes have no per-entry delta, so a full snapshot is published under a new
    /// revision.
    /// </summary>
    private void PublishRoutes() { revision++; Notifications.Writer.TryWrite(new(SnapshotCore(), null, false)); }
    /// <summary>
    /// Every outgoing command carries the current context id and a sequence number that increases
    /// by one per command.
    /// </summary>
    private AccessoryCommand NewCommand(AccessoryCommandKind kind, Guid commandId, Guid id) => new()
    { Kind = kind, CommandId = commandId.ToString(), AccessoryId = id.ToString(), ContextId = contextId.ToString(), Sequence = ++sequence, TimestampUnixMs = timeProvider.GetUtcNow().ToUnixTimeMilliseconds() };
    /// <summary>
    /// Returns false only for a malformed snapshot or observation or an unrecognised message;
    /// messages that are stale, from another session or for another context return true and are
    /// ignored.
    /// </summary>
    public bool Observe(AdapterSession session, AdapterMessage message)
    {
        lock (gate)
        {
            if (selected?.Session != session || !transports.TryGetValue(session.AdapterId, out var transport) || transport.Session != session || activeContext.TrackPlanId != setup.Setup?.TrackPlanId) return true;
            if (message.AccessoryFullStateSnapshot is { } full)
            {
                if (full.ContextId != contextId.ToString() || !Guid.TryParse(full.CommandId, out var id) || id != syncCommand) return true;
                // The snapshot must contain each entry exactly once with valid observations;
                // otherwise sync stays outstanding and Tick resends the request.
                if (full.Accessories.Count != entries.Count || full.Accessories.Select(o => o.AccessoryId).Distinct().Count() != entries.Count || full.Accessories.Any(o => !Valid(o))) return false;
                syncCommand = null;
                foreach (var value in full.Accessories) ApplyObservation(value, true);
                revision++; Notifications.Writer.TryWrite(new(SnapshotCore(), null, false)); return true;
            }
            if (message.AccessoryStateChanged is { } changed)
            {
                // Incremental changes are ignored while a full sync is outstanding, because the
                // coming snapshot replaces them.
                if (changed.ContextId != contextId.ToString() || syncCommand is not null) return true;
                if (!Valid(changed)) return false;
                ApplyObservation(changed, false); return true;
            }
            if (message.AccessoryCommandFailed is { } failed)
            {
                // A failure report counts only if it names a known command for the same accessory.
                if (failed.ContextId != contextId.ToString() || !Guid.TryParse(failed.CommandId, out var id) || !commands.TryGetValue(id, out var pending) || pending.Request.AccessoryId.ToString() != failed.AccessoryId) return true;
                Finish(id, false, "adapter_failed");
                if (entries.TryGetValue(pending.Request.AccessoryId, out var entry) && entry.LatestCommand == id) Update(entry, entry.State with { CommandStatus = "failed", Error = "adapter_failed" });
                log.LogWarning("Accessory command failed: {AccessoryId}, command {CommandId}", pending.Request.AccessoryId, id);
                return true;
            }
            // The message carried none of the accessory payloads handled here.
            return false;
        }
    }

    /// <summary>
    /// An observation must carry the current context, a known accessory, a non-negative revision,
    /// one of the listed sources, an unknown or allowed state, and either an empty or GUID command
    /// id.
    /// </summary>
    private bool Valid(AccessoryObservation value)
    {
        if (value.ContextId != contextId.ToString() || !Guid.TryParse(value.AccessoryId, out var id) || !entries.TryGetValue(id, out var entry) || value.Revision < 0) return false;
        if (value.ObservationSource is not ("simulator" or "loconet" or "ecos" or "z21" or "marklin-can")) return false;
        if (value.ObservedState != "unknown" && !entry.Content.Data.AllowedStates.Contains(value.ObservedState)) return false;
        return value.CommandId.Length == 0 || Guid.TryParse(value.CommandId, out _);
    }

    private void ApplyObservation(AccessoryObservation value, bool full)
    {
        var entry = entries[Guid.Parse(value.AccessoryId)];
        // Incremental observations are ignored until a full snapshot has synchronized the entry.
        if (!full && entry.NeedsSynchronization) return;
        if (full) entry.NeedsSynchronization = false;
        // An empty or unparsable command id leaves commandId as the default, marking the change as
        // not caused by a command.
        Guid.TryParse(value.CommandId, out var commandId);
        // A matching command completes even when the observation's revision is stale: a read
        // succeeds on any reply, and a set succeeds only if the observed state equals its target,
        // otherwise it fails with state_mismatch.
        if (!full && commandId != default && commands.TryGetValue(commandId, out var pending) && pending.Request.AccessoryId == entry.State.AccessoryId)
            Finish(commandId, pending.Kind == AccessoryCommandKind.RequestAccessoryState || value.ObservedState == pending.Request.TargetState,
                pending.Kind == AccessoryCommandKind.SetAccessoryState && value.ObservedState != pending.Request.TargetState ? "state_mismatch" : null);
        // Observations with a revision not above the last applied one do not change state, which
        // drops duplicates and out-of-order reports.
        if (!full && value.Revision <= entry.ObservedRevision) return;
        entry.ObservedRevision = value.Revision; var resync = full || commandId == default;
        // A snapshot or an uncorrelated change replaces this accessory's state, so its remaining
        // pending commands fail as resynchronized or external_change.
        if (resync) { FailPending(full ? "resynchronized" : "external_change", entry.State.AccessoryId); entry.LatestCommand = null; }
        // A mismatch is flagged only when the reply belongs to the entry's latest set command and
        // reports a different state.
        var synchronizationFailed = !resync && entry.LatestCommand == commandId && commands.TryGetValue(commandId, out var retained) &&
            retained.Kind == AccessoryCommandKind.SetAccessoryState && retained.Request.TargetState != value.ObservedState;
        // Desired state follows the observation only for a resync or the latest command without a
        // mismatch; replies to older commands update the observed state alone.
        var current = resync || entry.LatestCommand == commandId;
        // The availability flag is raised only when the entry moves from another availability to
        // available.
        Update(entry, entry.State with { ObservedState = value.ObservedState, DesiredState = current && !synchronizationFailed ? value.ObservedState : entry.State.DesiredState, Availability = "available", LastObservedUpdateUtc = timeProvider.GetUtcNow(), ObservationSource = value.ObservationSource, CommandStatus = synchronizationFailed ? "failed" : current ? "idle" : entry.State.CommandStatus, Error = synchronizationFailed ? "state_mismatch" : current ? null : entry.State.Error }, entry.State.Availability != "available");
        log.LogDebug("Accessory state update: {AccessoryId} = {State}, revision {Revision}", entry.State.AccessoryId, value.ObservedState, value.Revision);
    }
    private void Update(Entry entry, AccessoryRuntimeState state, bool availability = false)
    { entry.State = state with { Version = ++this.revision }; Notifications.Writer.TryWrite(new(null, new(setup.RuntimeId, contextId, entry.State), availability)); }
    private void Finish(Guid id, bool success, string? error)
    { if (!commands.TryGetValue(id, out var pending) || !pending.Completion.TrySetResult(new(id, success, error))) return; completed.Enqueue(id); while (completed.Count > 4096) commands.Remove(completed.Dequeue()); }
    /// <summary>
    /// Fails every unfinished command, or only those for one accessory, and marks an entry failed
    /// only when the failed command was its latest.
    /// </summary>
    private void FailPending(string error, Guid? accessoryId = null)
    {
        foreach (var pending in commands.Values.Where(p => !p.Completion.Task.IsCompleted && (accessoryId is null || p.Request.AccessoryId == accessoryId)).ToArray())
        {
            Finish(pending.Request.CommandId, false, error);
            if (entries.TryGetValue(pending.Request.AccessoryId, out var entry) && entry.LatestCommand == pending.Request.CommandId) Update(entry, entry.State with { CommandStatus = "failed", Error = error });
        }
    }
    /// <summary>
    /// ObservedRevision -1 accepts any first observation, and NeedsSynchronization starts true, so
    /// a new entry waits for a full snapshot.
    /// </summary>
    private sealed class Entry(ControlAccessory content) { public ControlAccessory Content = content; public AccessoryRuntimeState State = content.Runtime; public long ObservedRevision = -1; public Guid? LatestCommand; public bool NeedsSynchronization = true; }
    private sealed record Transport(AdapterSession Session, Action<AccessoryCommand> Send);
    /// <summary>
    /// Due is null while a turnout command is queued; Queued holds the built command until
    /// dispatch; Session records the session the command was made for.
    /// </summary>
    private sealed record Pending(AccessoryCommandKind Kind, AccessoryCommandRequest Request, DateTimeOffset? Due, TaskCompletionSource<AccessoryCommandOutcome> Completion, AccessoryCommand? Queued = null, Guid? ExecutionId = null, AdapterSession? Session = null);
    /// <summary>
    /// Turnouts are the accessories this lease has locked, and release clears only those it still
    /// holds.
    /// </summary>
    private sealed record RouteLease(AccessoryRouteDto Route, AccessoryRouteRuntimeState State, IReadOnlySet<Guid> Turnouts);
    /// <summary>
    /// With a configured adapter id, only that adapter is eligible; otherwise only adapters of type
    /// "simulator" are. Either way the adapter must be connected, support accessory control, and
    /// not be reported as lacking hardware.
    /// </summary>
    private bool IsEligibleAdapter(AdapterStatus a) => a.Status == "connected" && (configuredAdapterId is { } id ? a.AdapterId == id : a.AdapterType == "simulator") && a.Capabilities?.AccessoryControl == true && (!hardwareAvailability.TryGetValue(a.AdapterId, out var availability) || availability.Available);
}
