/*
 * Tracks live state for every locomotive in the active setup and brokers control between API
 * requests and a single selected adapter transport. Configure loads the roster. Attach, Detach and
 * SetHardwareAvailability register adapter sessions. Tick picks the transport, retries
 * synchronization, flushes throttled speeds and releases expired momentary functions. Apply
 * validates a request, records desired state and pending command ids, then sends. Observe folds
 * adapter snapshots and observations back into observed state. All state sits behind one lock,
 * commands are refused until a full-state snapshot has been accepted, and state writes through
 * Update post a notification on an unbounded single-reader channel.
 */
using System.Threading.Channels;
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Server.Services;

namespace PelroVik.Server.Runtime;
public sealed class LocomotiveRuntimeRegistry
{
    /// <summary>
    /// Single lock guarding every dictionary and scalar below; each public method that reads or
    /// changes state takes it.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, Entry> entries = [];
    /// <summary>
    /// Keyed by adapter id, so a later Attach for the same adapter replaces the earlier session.
    /// </summary>
    private readonly Dictionary<Guid, Transport> transports = [];
    /// <summary>
    /// Stores the session with the flag so that a stale session cannot change or remove a newer
    /// session's record.
    /// </summary>
    private readonly Dictionary<Guid, (AdapterSession Session, bool Available)> hardwareAvailability = [];
    /// <summary>
    /// Latest throttled speed command per locomotive and the time it may be sent; Tick flushes the
    /// entries that are due.
    /// </summary>
    private readonly Dictionary<Guid, (LocomotiveCommand Command, DateTimeOffset DueUtc)> speeds = [];
    /// <summary>
    /// Auto-release deadline for each held momentary function, keyed by locomotive id and function
    /// number.
    /// </summary>
    private readonly Dictionary<(Guid, int), DateTimeOffset> momentary = [];
    /// <summary>
    /// Recently accepted command ids, used to answer replays idempotently; acceptedOrder bounds the
    /// dictionary to 4096 ids in arrival order.
    /// </summary>
    private readonly Dictionary<Guid, (LocomotiveCommandKind Kind, ControlCommandRequest Request)> accepted = [];
    private readonly Queue<Guid> acceptedOrder = [];
    /// <summary>
    /// Null means no usable adapter, and Apply then rejects commands as unavailable.
    /// </summary>
    private Transport? selected;
    private IActiveSetupContext active;
    private TimeProvider clock;
    private ILogger<LocomotiveRuntimeRegistry> logger;
    private ContentMutation? mutations;
    private ActiveSetupResponse setup;
    private bool contentReady;
    /// <summary>
    /// Regenerated whenever the setup, route or addressing content changes; commands, failures and
    /// observations carrying another context are rejected or ignored.
    /// </summary>
    private Guid contextId = Guid.NewGuid();
    /// <summary>
    /// Id of the outstanding full-state request; while it is set, commands are blocked and
    /// incremental observations are ignored.
    /// </summary>
    private Guid? syncCommand;
    /// <summary>
    /// Shared counter, bumped for snapshot revisions and for each locomotive state Version.
    /// </summary>
    private long revision;
    private long sequence;
    /// <summary>
    /// Mutation revision captured at the last Configure; ValidateContext refuses commands once the
    /// live revision moves past it.
    /// </summary>
    private long contentRevision;
    private Guid? configuredAdapterId;
    private Guid? configuredDigitalSystemId;
    private DateTimeOffset syncDue;
    /// <summary>
    /// Starts at 5 seconds per synchronization and doubles on each retry, capped at 60 seconds.
    /// </summary>
    private TimeSpan syncRetryDelay;

    /// <summary>
    /// Content stays not ready until the first Configure, so Snapshot reports an empty roster until
    /// then.
    /// </summary>
    public LocomotiveRuntimeRegistry(IActiveSetupContext active, TimeProvider clock, ILogger<LocomotiveRuntimeRegistry> logger, ContentMutation? mutations = null)
    {
        this.active = active;
        this.clock = clock;
        this.logger = logger;
        this.mutations = mutations;
        setup = ContentMapping.ToDto(this.active.Snapshot);
        Notifications = Channel.CreateUnbounded<ControlNotification>(new() { SingleReader = true });
        // Minimum spacing between speed commands sent for one locomotive.
        SpeedInterval = TimeSpan.FromMilliseconds(60);
        MomentaryTimeout = TimeSpan.FromSeconds(5);
    }

    public Channel<ControlNotification> Notifications { get; }
    public TimeSpan SpeedInterval { get; set; }
    public TimeSpan MomentaryTimeout { get; set; }

    /// <summary>
    /// Before Configure, or when the active library no longer matches the configured setup, returns
    /// a placeholder built from the live active snapshot, with no locomotives, no adapter and
    /// content not ready.
    /// </summary>
    public ControlSnapshot Snapshot()
    { lock (gate) return !contentReady || this.active.RollingStockLibraryId != setup.Setup?.RollingStockLibraryId ? new(this.active.Snapshot.RuntimeId, contextId, revision, ContentMapping.ToDto(this.active.Snapshot), [], null, false, null) : SnapshotCore(); }
    private ControlSnapshot SnapshotCore()
    {
        // The selected adapter id is reported only after synchronization finishes, that is, when
        // syncCommand is null.
        return new(setup.RuntimeId, contextId, revision, setup, [.. entries.Values.Select(e => e.Content with { Runtime = e.State })], syncCommand is null ? selected?.Session.AdapterId : null, contentReady, configuredDigitalSystemId);
    }
    /// <summary>
    /// With no configured adapter every entry counts as routed; otherwise only entries whose
    /// decoder data CanAddress accepts.
    /// </summary>
    private bool IsRouted(Entry entry) => configuredAdapterId is null || LocomotiveDecoderConfiguration.CanAddress(entry.Content.Data);

    /// <summary>
    /// Applies new roster content and routing. The call is silently ignored unless next matches the
    /// active runtime id and revision.
    /// </summary>
    public void Configure(ActiveSetupResponse next, IReadOnlyList<ControlLocomotive> content, Guid? adapterId = null, Guid? digitalSystemId = null)
    {
        lock (gate)
        {
            if (next.RuntimeId != active.Snapshot.RuntimeId || next.Revision != active.Snapshot.Revision) return;
            var setupChanged = next.Setup?.RollingStockLibraryId != setup.Setup?.RollingStockLibraryId;
            // A library switch releases held momentary functions while entries still exist, then
            // drops all per-locomotive state and starts a new context.
            if (setupChanged) { ReleaseMomentaries(); entries.Clear(); speeds.Clear(); accepted.Clear(); acceptedOrder.Clear(); contextId = Guid.NewGuid(); }
            var routeChanged = configuredAdapterId != adapterId || configuredDigitalSystemId != digitalSystemId;
            configuredAdapterId = adapterId; configuredDigitalSystemId = digitalSystemId;
            setup = next; contentReady = true; contentRevision = mutations?.Revision ?? 0;
            var ids = content.Select(c => c.Data.Id).ToHashSet();
            // replacements records any added, removed or re-addressed locomotive or changed
            // function layout; either one forces a new context and a resync.
            var replacements = setupChanged || entries.Keys.Any(id => !ids.Contains(id));
            foreach (var removed in entries.Keys.Where(id => !ids.Contains(id)).ToArray()) { entries.Remove(removed); speeds.Remove(removed); }
            foreach (var c in content)
            {
                if (!entries.TryGetValue(c.Data.Id, out var entry))
                {
                    // New locomotives start with every value unknown and are unavailable until a
                    // full snapshot confirms them.
                    var state = new LocomotiveRuntimeState(c.Data.Id, null, null, "unknown", "unknown", [.. c.Functions.Select(f => new FunctionRuntimeState(f.Data.FunctionNumber, "unknown", "unknown", "unknown"))], "unavailable", false, ++revision, null, null, null, false);
                    entries[c.Data.Id] = new(c with { Runtime = state });
                    replacements = true;
                    continue;
                }
                if (entry.Content.Data.DecoderProtocol != c.Data.DecoderProtocol || entry.Content.Data.DecoderAddress != c.Data.DecoderAddress || entry.Content.Data.DecoderSpeedSteps != c.Data.DecoderSpeedSteps) replacements = true;
                if ((entry.Content.DigitalBinding?.ExternalReference ?? "") != (c.DigitalBinding?.ExternalReference ?? "")) replacements = true;
                // The layout compares function numbers and modes in order. Runtime state is kept
                // for numbers that survive, and new numbers start unknown.
                if (!entry.Content.Functions.Select(f => new { f.Data.FunctionNumber, f.Data.Mode }).SequenceEqual(c.Functions.Select(f => new { f.Data.FunctionNumber, f.Data.Mode })))
                {
                    var old = entry.State.FunctionStates.ToDictionary(f => f.FunctionNumber);
                    entry.State = entry.State with { FunctionStates = [.. c.Functions.Select(f => old.GetValueOrDefault(f.Data.FunctionNumber) ?? new(f.Data.FunctionNumber, "unknown", "unknown", "unknown"))] }; replacements = true;
                }
                entry.Content = c;
            }
            // Drops release timers for locomotives that are gone and for functions that are no
            // longer momentary.
            foreach (var key in momentary.Keys.Where(k => !entries.TryGetValue(k.Item1, out var e) || !e.Content.Functions.Any(f => f.Data.FunctionNumber == k.Item2 && f.Data.Mode == "momentary")).ToArray()) momentary.Remove(key);
            revision++;
            // The context is regenerated before any resync so that the full-state request carries
            // the new id.
            if (routeChanged || replacements) contextId = Guid.NewGuid();
            // A route change deselects the transport; Tick later picks one for the new route, and
            // that selection triggers a resync itself.
            if (routeChanged) SelectTransport(null);
            if (replacements && selected is not null) RequestFullState();
            Notifications.Writer.TryWrite(new(SnapshotCore(), null, false));
        }
    }

    /// <summary>
    /// Registration only; the session becomes selected when a later Tick finds it eligible.
    /// </summary>
    public void Attach(AdapterSession session, Action<LocomotiveCommand> send)
    {
        lock(gate) { transports[session.AdapterId] = new Transport(session, send); hardwareAvailability[session.AdapterId] = (session, true); }
    }
    /// <summary>
    /// Removes records only when they belong to this exact session, so a newer session for the same
    /// adapter survives.
    /// </summary>
    public void Detach(AdapterSession session)
    {
        lock(gate)
        {
            if (transports.TryGetValue(session.AdapterId, out var transport) && transport.Session == session) transports.Remove(session.AdapterId);
            if (hardwareAvailability.TryGetValue(session.AdapterId, out var record) && record.Session == session) hardwareAvailability.Remove(session.AdapterId);
            if (selected?.Session == session) SelectTransport(null);
        }
    }
    /// <summary>
    /// Ignored for sessions that are not the registered one. For the selected session, regaining
    /// hardware forces a resync and losing it deselects.
    /// </summary>
    public void SetHardwareAvailability(AdapterSession session, bool available)
    {
        lock (gate)
        {
            if (!transports.TryGetValue(session.AdapterId, out var transport) || transport.Session != session) return;
            hardwareAvailability[session.AdapterId] = (session, available);
            if (selected?.Session != session) return;
            if (available) RequestFullState();
            else SelectTransport(null);
        }
    }
    /// <summary>
    /// Called periodically with the adapter statuses. It may switch transport, drive
    /// synchronization retries, send due speeds and expire momentary functions.
    /// </summary>
    public void Tick(IReadOnlyList<AdapterStatus> adapters)
    {
        lock (gate)
        {
            // Eligible adapters match the configured adapter id, or have the simulator type when
            // none is configured. They must be connected, offer locomotive control at protocol
            // version 1, be attached, and not have hardware reported unavailable.
            var simulators = adapters.Where(a => (configuredAdapterId is Guid id ? a.AdapterId == id : a.AdapterType == "simulator") && a.Status == "connected" && a.Capabilities is { LocomotiveControl: true, ControlProtocolVersion: 1 } && transports.ContainsKey(a.AdapterId) && (!hardwareAvailability.TryGetValue(a.AdapterId, out var status) || status.Available)).Select(a => a.AdapterId).ToHashSet();
            // The current selection is kept while it is eligible and still the registered session;
            // otherwise the lowest adapter id wins, so the choice is deterministic.
            if (selected is null || !simulators.Contains(selected.Session.AdapterId) || transports[selected.Session.AdapterId].Session != selected.Session) SelectTransport(simulators.Order().Select(id => transports[id]).FirstOrDefault());
            if (selected is null) return;
            // Retries reuse the same sync id. The delay grows before each resend, giving gaps of
            // 5, 10, 20, 40, 60 and then 60 seconds.
            if (syncCommand is not null && clock.GetUtcNow() >= syncDue) { syncRetryDelay = TimeSpan.FromSeconds(Math.Min(syncRetryDelay.TotalSeconds*2, 60)); SendFullStateRequest(); }
            if (syncCommand is not null) return;
            // After a library switch that Configure has not yet applied, queued speeds are
            // discarded without being sent.
            if (active.RollingStockLibraryId != setup.Setup?.RollingStockLibraryId) { speeds.Clear(); return; }
            foreach (var (id, pending) in speeds.Where(p => p.Value.DueUtc <= clock.GetUtcNow()).ToArray()) { speeds.Remove(id); selected.Send(pending.Command); }
            foreach (var key in momentary.Where(p => p.Value <= clock.GetUtcNow()).Select(p => p.Key).ToArray())
            {
                momentary.Remove(key);
                // Expiry sends function-off through ApplyCore with a fresh command id that is not
                // recorded as accepted.
                if (entries.ContainsKey(key.Item1)) ApplyCore(LocomotiveCommandKind.SetLocomotiveFunction, new(Guid.NewGuid(), key.Item1, null, null, key.Item2, false, null, null));
            }
        }
    }

    /// <summary>
    /// Switching transport resets every per-transport record and marks all locomotives unavailable,
    /// raising availability notifications. A non-null transport immediately starts synchronization.
    /// </summary>
    private void SelectTransport(Transport? transport)
    {
        if (selected == transport) return;
        selected = transport; speeds.Clear(); momentary.Clear(); syncCommand = null;
        foreach (var entry in entries.Values) { entry.Pending.Clear(); entry.ObservedRevision = -1; entry.DirectionAfterStop = null; Update(entry, entry.State with { Availability = "unavailable" }, true); }
        if (transport is not null) RequestFullState();
        Notifications.Writer.TryWrite(new(SnapshotCore(), null, false));
    }

    /// <summary>
    /// Same reset as a transport switch but keeps the transport; it starts a new sync id and
    /// restores the retry delay to 5 seconds.
    /// </summary>
    private void RequestFullState()
    {
        if (selected is null) return;
        speeds.Clear(); momentary.Clear();
        foreach (var entry in entries.Values) { entry.Pending.Clear(); entry.ObservedRevision = -1; entry.DirectionAfterStop = null; Update(entry, entry.State with { Availability = "unavailable" }, true); }
        syncCommand = Guid.NewGuid(); syncRetryDelay = TimeSpan.FromSeconds(5);
        SendFullStateRequest();
        logger.LogInformation("Runtime synchronization requested for adapter {AdapterId}, context {ContextId}", selected.Session.AdapterId, contextId);
    }

    private void SendFullStateRequest()
    {
        var command = NewCommand(LocomotiveCommandKind.RequestFullState, syncCommand!.Value, Guid.Empty);
        // The request lists definitions of routed locomotives only, and the adapter must answer
        // with exactly that set.
        command.Locomotives.AddRange(entries.Values.Where(IsRouted).Select(e => Definition(e.Content)));
        syncDue = clock.GetUtcNow() + syncRetryDelay;
        selected!.Send(command);
    }

    /// <summary>
    /// Missing decoder data maps to protocol "unknown" and to address and speed steps 0; a missing
    /// binding maps to an empty external reference.
    /// </summary>
    public static LocomotiveDefinition Definition(ControlLocomotive value)
    {
        var result = new LocomotiveDefinition { LocomotiveId = value.Data.Id.ToString(), DecoderProtocol = value.Data.DecoderProtocol ?? "unknown", DigitalAddress = value.Data.DecoderAddress ?? 0, SpeedSteps = value.Data.DecoderSpeedSteps ?? 0, ExternalReference = value.DigitalBinding?.ExternalReference ?? "" };
        result.FunctionNumbers.AddRange(value.Functions.Select(f => f.Data.FunctionNumber));
        result.MomentaryFunctionNumbers.AddRange(value.Functions.Where(f => f.Data.Mode == "momentary").Select(f => f.Data.FunctionNumber));
        return result;
    }

    /// <summary>
    /// Check order: setup and transport readiness, the caller's context if one is supplied, a
    /// non-empty id, then replay. A replay with an identical kind and request returns success
    /// without resending, while a different payload under the same id is a conflict.
    /// </summary>
    public ControlCommandResult Apply(LocomotiveCommandKind kind, ControlCommandRequest request)
    {
        lock (gate)
        {
            ValidateContext();
            if (request.ContextId is not null && request.ContextId != contextId) throw new ContentException(409, "control_context", "The control context has changed.");
            if (request.CommandId == Guid.Empty) throw new ContentException(400, "invalid_command", "CommandId must be a UUID.");
            if (accepted.TryGetValue(request.CommandId, out var previous))
                return (previous.Kind, previous.Request) == (kind, request) ? new(request.CommandId, true) : throw new ContentException(409, "command_conflict", "CommandId is already in use.");
            if (kind == LocomotiveCommandKind.EmergencyStopAll)
            {
                // Emergency stop all goes out as one command carrying definitions of every routed
                // locomotive; queued speeds are dropped so none follow the stop.
                var command = NewCommand(kind, request.CommandId, Guid.Empty);
                command.Locomotives.AddRange(entries.Values.Where(IsRouted).Select(e => Definition(e.Content)));
                speeds.Clear();
                foreach (var entry in entries.Values.Where(IsRouted)) SetDesiredStop(entry, command);
                selected!.Send(command);
                logger.LogWarning("Emergency stop all, command {CommandId}", request.CommandId);
            }
            else ApplyCore(kind, request);
            accepted[request.CommandId] = (kind, request);
            acceptedOrder.Enqueue(request.CommandId);
            // Only the newest 4096 ids are remembered, so an evicted id is accepted again as new.
            if (acceptedOrder.Count > 4096) accepted.Remove(acceptedOrder.Dequeue());
            return new(request.CommandId, true);
        }
    }

    /// <summary>
    /// Feeds commands that originate at the adapter back through Apply under the current context.
    /// It always returns true: messages from another session or context and unparsable ids are
    /// ignored, and rejections are logged rather than thrown.
    /// </summary>
    public bool ApplyExternal(AdapterSession session, LocomotiveCommand command)
    {
        lock (gate)
        {
            if (selected?.Session != session || command.ContextId != contextId.ToString()) return true;
            if (!Guid.TryParse(command.CommandId, out var commandId) || command.Kind != LocomotiveCommandKind.EmergencyStopAll && !Guid.TryParse(command.LocomotiveId, out _)) return true;
            var locomotiveId = Guid.TryParse(command.LocomotiveId, out var parsed) ? parsed : Guid.Empty;
            var direction = command.Direction switch { LocomotiveDirection.Forward => "forward", LocomotiveDirection.Reverse => "reverse", _ => (string?)null };
            try { Apply(command.Kind, new(commandId, locomotiveId, command.NormalizedSpeed, direction, command.FunctionNumber, command.FunctionOn, contextId, null)); }
            catch (ContentException error) { logger.LogWarning("External locomotive command {CommandId} from adapter {AdapterId} was rejected: {Error}", command.CommandId, session.AdapterId, error.Message); }
            return true;
        }
    }

    /// <summary>
    /// Each check raises a 409 error: the roster is mid-refresh, the setup does not match, or there
    /// is no synchronized transport.
    /// </summary>
    private void ValidateContext()
    {
        if (mutations is not null && mutations.Revision != contentRevision) throw new ContentException(409, "control_content", "The locomotive roster is being refreshed.");
        if (active.RollingStockLibraryId is null || active.RollingStockLibraryId != setup.Setup?.RollingStockLibraryId) throw new ContentException(409, "control_setup", "No matching active setup.");
        if (selected is null || syncCommand is not null) throw new ContentException(409, "control_unavailable", "Locomotive control is unavailable.");
    }

    /// <summary>
    /// The locomotive must exist, be routed and have confirmed availability before any command kind
    /// is handled.
    /// </summary>
    private void ApplyCore(LocomotiveCommandKind kind, ControlCommandRequest request)
    {
        if (!entries.TryGetValue(request.LocomotiveId, out var entry)) throw ContentException.Missing();
        if (!IsRouted(entry) || entry.State.Availability != "available") throw new ContentException(409, "control_unavailable", "This locomotive has no confirmed state on the selected digital system.");
        var command = NewCommand(kind, request.CommandId, request.LocomotiveId);
        var state = entry.State;
        switch (kind)
        {
            case LocomotiveCommandKind.SetLocomotiveSpeed:
                // Speed is normalized: finite and between 0 and 1 inclusive.
                if (request.Speed is not { } speed || !double.IsFinite(speed) || speed < 0 || speed > 1) throw Invalid();
                if (entry.Pending.ContainsKey("direction")) throw new ContentException(409, "control_direction_pending", "Wait for the direction change before setting speed.");
                command.NormalizedSpeed = speed;
                entry.Pending["speed"] = request.CommandId;
                Update(entry, state with { DesiredSpeed = speed, LastCommandUtc = clock.GetUtcNow() });
                // An existing due time is kept, so bursts coalesce. With a 60 ms interval,
                // requests at 0, 20 and 40 ms produce one send of the 40 ms value at the first
                // Tick at or after 60 ms.
                speeds[request.LocomotiveId] = (command, speeds.TryGetValue(request.LocomotiveId, out var old) ? old.DueUtc : clock.GetUtcNow() + SpeedInterval);
                logger.LogDebug("Locomotive speed command {CommandId} for {LocomotiveId}: {Speed}", request.CommandId, request.LocomotiveId, speed);
                return;
            case LocomotiveCommandKind.SetLocomotiveDirection:
                command.Direction = request.Direction switch { "forward" => LocomotiveDirection.Forward, "reverse" => LocomotiveDirection.Reverse, _ => throw Invalid() };
                // Requesting the direction already desired is accepted but sends nothing.
                if (request.Direction == state.DesiredDirection) return;
                // A direction change first sends a stop. The direction command gets its own
                // sequence here and is held in DirectionAfterStop until an observation confirms
                // the stop.
                var stop = NewCommand(LocomotiveCommandKind.StopLocomotive, Guid.NewGuid(), request.LocomotiveId); command.Sequence = ++sequence;
                // Pending speed is keyed to the stop's id, so the desired speed stays 0 until that
                // stop is observed.
                speeds.Remove(request.LocomotiveId); entry.Pending["direction"] = request.CommandId; entry.Pending["speed"] = Guid.Parse(stop.CommandId); entry.DirectionAfterStop = (Guid.Parse(stop.CommandId), command);
                Update(entry, state with { DesiredSpeed = 0, DesiredDirection = request.Direction!, LastCommandUtc = clock.GetUtcNow() });
                selected!.Send(stop); return;
            case LocomotiveCommandKind.SetLocomotiveFunction:
                if (request.FunctionNumber is not { } number || request.On is not { } on) throw Invalid();
                // The function number must be defined for this locomotive.
                var function = entry.Content.Functions.SingleOrDefault(f => f.Data.FunctionNumber == number) ?? throw Invalid();
                command.FunctionNumber = number; command.FunctionOn = on;
                entry.Pending["f" + number] = request.CommandId;
                // Switching a momentary function on schedules an automatic off after
                // MomentaryTimeout; switching off, or using another mode, cancels any timer.
                if (function.Data.Mode == "momentary" && on) momentary[(request.LocomotiveId, number)] = clock.GetUtcNow() + MomentaryTimeout;
                else momentary.Remove((request.LocomotiveId, number));
                Update(entry, state with { LastCommandUtc = clock.GetUtcNow(), FunctionStates = [.. state.FunctionStates.Select(f => f.FunctionNumber != number ? f : f with { DesiredState = on ? "on" : "off" })] }); break;
            case LocomotiveCommandKind.StopLocomotive: case LocomotiveCommandKind.EmergencyStopLocomotive: speeds.Remove(request.LocomotiveId); SetDesiredStop(entry, command); break;
            // Sent as is, with no change to desired state.
            case LocomotiveCommandKind.ClearEmergencyStop: break;
            default: throw Invalid();
        }
        selected!.Send(command);
        logger.LogInformation("Locomotive command {Kind} {CommandId} for {LocomotiveId}", kind, request.CommandId, request.LocomotiveId);
    }

    private static ContentException Invalid() => new(400, "invalid_command", "Invalid locomotive command.");

    /// <summary>
    /// Every command takes the next sequence number and the current context; Guid.Empty becomes an
    /// empty locomotive id.
    /// </summary>
    private LocomotiveCommand NewCommand(LocomotiveCommandKind kind, Guid id, Guid locomotiveId) => new()
    {
        Kind = kind,
        CommandId = id.ToString(),
        LocomotiveId = locomotiveId == Guid.Empty ? "" : locomotiveId.ToString(),
        TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
        Sequence = ++sequence,
        ContextId = contextId.ToString(),
    };

    /// <summary>
    /// A stop cancels any deferred direction change, and desired direction falls back to the
    /// observed one.
    /// </summary>
    private void SetDesiredStop(Entry entry, LocomotiveCommand command)
    {
        entry.DirectionAfterStop = null;
        entry.Pending.Remove("direction");
        entry.Pending["speed"] = Guid.Parse(command.CommandId);
        Update(entry, entry.State with { DesiredSpeed = 0, DesiredDirection = entry.State.ObservedDirection, LastCommandUtc = clock.GetUtcNow() });
    }

    /// <summary>
    /// When a transport is selected, sends function-off for each held momentary function before the
    /// timers are discarded.
    /// </summary>
    private void ReleaseMomentaries()
    {
        if (selected is not null) foreach (var item in momentary.Keys) { var c = NewCommand(LocomotiveCommandKind.SetLocomotiveFunction, Guid.NewGuid(), item.Item1); c.FunctionNumber = item.Item2; c.FunctionOn = false; selected.Send(c); }
        momentary.Clear();
    }

    /// <summary>
    /// Returns false for unrecognized messages, invalid observations or rejected snapshots. Returns
    /// true when the message was handled or deliberately ignored, including messages from a session
    /// that is not selected.
    /// </summary>
    public bool Observe(AdapterSession session, AdapterMessage message)
    {
        lock (gate)
        {
            if (selected?.Session != session) return true;
            if (message.LocomotiveCommandFailed is { } failure)
            {
                if (failure.ContextId != contextId.ToString() || !Guid.TryParse(failure.LocomotiveId, out var id) || !Guid.TryParse(failure.CommandId, out var commandId) || !entries.TryGetValue(id, out var entry)) return true;
                var keys = entry.Pending.Where(v => v.Value == commandId).Select(v => v.Key).ToArray(); foreach (var key in keys) entry.Pending.Remove(key);
                // DirectionAfterStop.Id is the stop's id, so a failed stop also abandons the
                // direction change waiting on it.
                if (entry.DirectionAfterStop is { } after && after.Id == commandId) entry.Pending.Remove("direction");
                speeds.Remove(id); entry.DirectionAfterStop = null;
                // Desired speed and direction fall back to observed values. Only functions whose
                // pending key belonged to the failed command revert.
                Update(entry, entry.State with { DesiredSpeed = entry.State.ObservedSpeed, DesiredDirection = entry.State.ObservedDirection, FunctionStates = [.. entry.State.FunctionStates.Select(value => keys.Contains("f" + value.FunctionNumber, StringComparer.Ordinal) ? value with { DesiredState = value.State } : value)], LastCommandError = failure.Reason });
                logger.LogWarning("Locomotive command {CommandId} rejected by adapter: {Reason}", failure.CommandId, failure.Reason); return true;
            }
            if (message.FullStateSnapshot is { } full)
            {
                // Only a snapshot answering the current sync request in the current context is
                // considered.
                if (full.ContextId != contextId.ToString() || full.CommandId != syncCommand?.ToString()) return true;
                var seen = new HashSet<Guid>();
                var expected = entries.Values.Where(IsRouted).Select(e => e.Content.Data.Id).ToHashSet();
                // Each observation must carry the snapshot's context, be valid and have a unique
                // id, and the ids must equal the routed set exactly. A missing or extra locomotive
                // rejects the whole snapshot.
                if (full.Locomotives.Any(o => o.ContextId != full.ContextId || !ValidObservation(o) || !Guid.TryParse(o.LocomotiveId, out var id) || !seen.Add(id)) || !seen.SetEquals(expected))
                {
                    logger.LogWarning("Rejected locomotive snapshot from {AdapterId}: expected {ExpectedCount}, received {ReceivedCount}; missing IDs: {MissingIds}", session.AdapterId, expected.Count, full.Locomotives.Count, string.Join(",", expected.Except(seen)));
                    return false;
                }
                // Accepting ends synchronization. Queued speeds and momentary timers are cleared
                // before every locomotive is applied as a full observation.
                syncCommand = null; speeds.Clear(); momentary.Clear();
                foreach (var state in full.Locomotives) ObserveOne(state, full: true);
                logger.LogInformation("Runtime synchronized from adapter {AdapterId}: {Count} locomotives", session.AdapterId, entries.Count);
                Notifications.Writer.TryWrite(new(SnapshotCore(), null, false));
                return true;
            }
            var observation = message.LocomotiveStateChanged ?? message.LocomotiveFunctionChanged ?? message.EmergencyStopStateChanged;
            if (observation is null) return false;
            // Incremental observations are dropped during synchronization, because the coming
            // snapshot supersedes them.
            if (observation.ContextId != contextId.ToString() || syncCommand is not null) return true;
            if (!ValidObservation(observation)) return false;
            ObserveOne(observation, false);
            return true;
        }
    }

    /// <summary>
    /// Speed must be between 0 and 1, revision non-negative, direction a known value and function
    /// numbers non-negative; CommandId must be empty or a UUID.
    /// </summary>
    private static bool ValidObservation(LocomotiveObservation value) => Guid.TryParse(value.LocomotiveId, out _) && double.IsFinite(value.Speed) && value.Speed is >= 0 and <= 1 && value.Revision >= 0 &&
        value.Direction is LocomotiveDirection.DirectionUnknown or LocomotiveDirection.Forward or LocomotiveDirection.Reverse &&
        value.Functions.Keys.All(n => n >= 0) && (value.CommandId.Length == 0 || Guid.TryParse(value.CommandId, out _));

    private void ObserveOne(LocomotiveObservation value, bool full)
    {
        // Incremental observations must have a revision above the last one seen; full snapshots
        // are always applied and reset that baseline.
        if (!entries.TryGetValue(Guid.Parse(value.LocomotiveId), out var entry) || !IsRouted(entry) || !full && value.Revision <= entry.ObservedRevision) return;
        entry.ObservedRevision = value.Revision;
        // The deferred direction command may go out only when this observation answers its stop
        // and reports speed 0.
        var stopConfirmed = entry.DirectionAfterStop is { } after && value.CommandId == after.Id.ToString() && value.Speed == 0;
        var directionCommand = entry.Pending.GetValueOrDefault("direction");
        var direction = value.Direction switch { LocomotiveDirection.Forward => "forward", LocomotiveDirection.Reverse => "reverse", _ => "unknown" };
        // A full snapshot, or an observation not tied to a command, settles every pending request;
        // otherwise only the keys held by the answered command are cleared.
        var matches = full || value.CommandId.Length == 0;
        if (matches)
        { entry.Pending.Clear(); speeds.Remove(entry.State.LocomotiveId); }
        else foreach (var key in entry.Pending.Where(p => p.Value.ToString() == value.CommandId).Select(p => p.Key).ToArray()) entry.Pending.Remove(key);
        // After a blanket clear, a direction change still counts as pending while the observed
        // direction differs from the desired one.
        if (matches && directionCommand != Guid.Empty && direction != entry.State.DesiredDirection) entry.Pending["direction"] = directionCommand;
        // While a direction change waits on its stop, direction stays pending under the direction
        // command's id, and speed stays pending under the stop's id until the stop is confirmed.
        if (entry.DirectionAfterStop is { } pendingAfterStop) { entry.Pending["direction"] = Guid.Parse(pendingAfterStop.Command.CommandId); if (!stopConfirmed) entry.Pending["speed"] = pendingAfterStop.Id; }
        var state = entry.State;
        var functions = state.FunctionStates.Select(f =>
        {
            var observed = value.Functions.TryGetValue(f.FunctionNumber, out var isOn) ? isOn ? "on" : "off" : "unknown";
            // Adapter-reported confidence wins; otherwise a function is "observed" when it is
            // present in the observation and "unknown" when it is absent.
            var confidence = value.FunctionConfidence.TryGetValue(f.FunctionNumber, out var reported) ? reported : observed == "unknown" ? "unknown" : "observed";
            return f with { State = observed, DesiredState = entry.Pending.ContainsKey("f" + f.FunctionNumber) ? f.DesiredState : observed, Confidence = confidence };
        }).ToArray();
        // Desired values follow the observation unless a pending key holds them. An answered
        // command clears the last error, and the availability flag is raised only when an entry
        // first becomes available.
        Update(entry, state with { ObservedSpeed = value.Speed, DesiredSpeed = entry.Pending.ContainsKey("speed") ? state.DesiredSpeed : value.Speed, ObservedDirection = direction, DesiredDirection = entry.Pending.ContainsKey("direction") ? state.DesiredDirection : direction, FunctionStates = functions, Availability = "available", EmergencyStopped = value.EmergencyStopped, LastObservedUpdateUtc = clock.GetUtcNow(), LastCommandError = value.CommandId.Length > 0 ? null : state.LastCommandError, Busy = value.Busy }, state.Availability != "available");
        // Sends the direction command that was prepared when the stop was issued.
        if (stopConfirmed) { var resume = entry.DirectionAfterStop!.Value.Command; entry.DirectionAfterStop = null; selected!.Send(resume); }
    }
    /// <summary>
    /// Every state write stamps a new Version from the shared revision counter and posts a
    /// single-locomotive notification.
    /// </summary>
    private void Update(Entry entry, LocomotiveRuntimeState state, bool availability = false)
    {
        entry.State = state with { Version = ++revision };
        Notifications.Writer.TryWrite(new(null, new(setup.RuntimeId, contextId, entry.State), availability));
    }

    /// <summary>
    /// Per-locomotive record. Pending maps "speed", "direction" and "f" plus the function number to
    /// the id of the command awaiting confirmation. An ObservedRevision of -1 accepts any revision.
    /// </summary>
    private sealed class Entry(ControlLocomotive content)
    {
        public ControlLocomotive Content = content;
        public LocomotiveRuntimeState State = content.Runtime;
        public long ObservedRevision = -1;
        public Dictionary<string, Guid> Pending = [];
        public (Guid Id, LocomotiveCommand Command)? DirectionAfterStop;
    }
    private sealed record Transport(AdapterSession Session, Action<LocomotiveCommand> Send);
}
