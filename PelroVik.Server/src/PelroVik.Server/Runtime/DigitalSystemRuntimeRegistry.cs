/*
 * Decides which one adapter session drives the digital system, sends commands through it and turns
 * its observations into state snapshots. Tick filters the reported adapters, and Attach, Detach,
 * Configure and SetHardwareAvailability change what can be chosen. Select switches the chosen
 * transport, asks it for its state and publishes a snapshot. Every public method takes the same
 * lock. Commands carry a context id that Configure replaces, and incoming commands and
 * observations stamped with another context are ignored.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using PelroVik.Application;
using AdapterV1 = PelroVik.Contracts.Adapter.V1;
using PelroVik.Contracts;

namespace PelroVik.Server.Runtime;

public sealed class DigitalSystemRuntimeRegistry
{
    /// <summary>
    /// Guards every mutable field below. Select and SnapshotCore do not lock, so they rely on their
    /// callers already holding this lock.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, Transport> transports = [];
    /// <summary>
    /// Stores the session with each flag, so that a stale session cannot remove or overwrite the
    /// entry of a newer session for the same adapter id.
    /// </summary>
    private readonly Dictionary<Guid, (AdapterSession Session, bool Available)> hardwareAvailability = [];
    private IActiveSetupContext active;
    private TimeProvider clock;
    private ILogger<DigitalSystemRuntimeRegistry> logger;
    /// <summary>
    /// When this is null, Tick accepts only adapters of type "simulator".
    /// </summary>
    private Guid? configuredAdapterId;
    private Transport? selected;
    /// <summary>
    /// Replaced whenever the configured adapter changes, so that commands and observations still
    /// carrying the old id stop matching.
    /// </summary>
    private Guid contextId = Guid.NewGuid();
    private string state = "unknown";
    private string availability = "unavailable";
    private DateTimeOffset? lastObserved;
    private long revision;
    private long sequence;
    /// <summary>
    /// Starts at -1 so that the first observation, even one with revision 0, is accepted. Select
    /// sets it back to -1.
    /// </summary>
    private long observedRevision = -1;

    public DigitalSystemRuntimeRegistry(IActiveSetupContext active, TimeProvider clock, ILogger<DigitalSystemRuntimeRegistry> logger)
    {
        this.active = active; this.clock = clock; this.logger = logger;
        Notifications = Channel.CreateUnbounded<DigitalSystemRuntimeState>(new() { SingleReader = true });
    }

    public Channel<DigitalSystemRuntimeState> Notifications { get; }

    public DigitalSystemRuntimeState Snapshot()
    {
        lock (gate) return SnapshotCore();
    }

    /// <summary>
    /// The adapter id is reported only while an observation has marked the link available.
    /// </summary>
    private DigitalSystemRuntimeState SnapshotCore() => new(
        active.Snapshot.RuntimeId,
        contextId,
        availability == "available" ? selected?.Session.AdapterId : null,
        state,
        availability,
        revision,
        lastObserved
    );

    public void Configure(Guid? adapterId)
    {
        lock (gate)
        {
            if (configuredAdapterId == adapterId) return;
            configuredAdapterId = adapterId;
            contextId = Guid.NewGuid();
            // Drops the current transport under the new context. The next Tick can select an
            // adapter again. If nothing was selected, Select returns early and publishes nothing.
            Select(null);
        }
    }

    public void Attach(AdapterSession session, Action<AdapterV1.DigitalSystemCommand> send)
    {
        lock (gate)
        {
            transports[session.AdapterId] = new(session, send);
            hardwareAvailability[session.AdapterId] = (session, true);
        }
    }

    public void Detach(AdapterSession session)
    {
        lock (gate)
        {
            // The removal happens only when the stored session is this one, so a late detach from
            // an old connection leaves a reattached session in place.
            if (transports.TryGetValue(session.AdapterId, out var current) && current.Session == session) transports.Remove(session.AdapterId);
            if (hardwareAvailability.TryGetValue(session.AdapterId, out var availability) && availability.Session == session) hardwareAvailability.Remove(session.AdapterId);
            if (selected?.Session == session) Select(null);
        }
    }

    public void SetHardwareAvailability(AdapterSession session, bool available)
    {
        lock (gate)
        {
            // Reports from sessions that are not the current transport for their adapter are
            // ignored.
            if (!transports.TryGetValue(session.AdapterId, out var current) || current.Session != session) return;
            hardwareAvailability[session.AdapterId] = (session, available);
            if (selected?.Session != session) return;
            // Regaining hardware asks for a fresh state but leaves availability unchanged until an
            // observation arrives. Losing hardware deselects the transport.
            if (available) { selected.Send(New(AdapterV1.DigitalSystemCommandKind.RequestDigitalSystemState, Guid.NewGuid())); }
            else Select(null);
        }
    }

    public void Tick(IReadOnlyList<AdapterStatus> adapters)
    {
        lock (gate)
        {
            var candidates = adapters.Where(adapter => adapter.Status == "connected"
                && adapter.Capabilities is { TrackPower: true, SystemProtocolVersion: 1u }
                && (configuredAdapterId is Guid configured ? adapter.AdapterId == configured : adapter.AdapterType == "simulator")
                && (!hardwareAvailability.TryGetValue(adapter.AdapterId, out var availability) || availability.Available)).ToArray();
            // Selection needs exactly one candidate that also has an attached transport. For
            // example, two connected simulators with no configured id give a next value of null,
            // so the current transport is deselected.
            var next = candidates.Length == 1 && transports.GetValueOrDefault(candidates[0].AdapterId) is { } transport ? transport : null;
            if (next != selected) Select(next);
        }
    }

    /// <summary>
    /// Marks control unavailable and bumps the revision on every real change, then asks the new
    /// transport for its state before publishing.
    /// </summary>
    private void Select(Transport? value)
    {
        if (selected == value) return;
        selected = value;
        availability = "unavailable";
        observedRevision = -1;
        revision++;
        if (selected is not null)
        {
            var command = New(AdapterV1.DigitalSystemCommandKind.RequestDigitalSystemState, Guid.NewGuid());
            selected.Send(command);
        }
        _ = Notifications.Writer.TryWrite(SnapshotCore());
    }

    public ControlCommandResult Apply(AdapterV1.DigitalSystemCommandKind kind, DigitalSystemCommandRequest request)
    {
        lock (gate)
        {
            // RequestDigitalSystemState is sent only by this class itself, so callers cannot issue
            // it.
            if (request.CommandId == Guid.Empty || kind is AdapterV1.DigitalSystemCommandKind.DigitalSystemCommandUnspecified or AdapterV1.DigitalSystemCommandKind.RequestDigitalSystemState) throw new ContentException(400, "invalid_command", "Invalid digital-system command.");
            // A request without a context id skips this check.
            if (request.ContextId is { } requestedContext && requestedContext != contextId) throw new ContentException(409, "control_context", "The control context has changed.");
            if (selected is null || availability != "available") throw new ContentException(409, "control_unavailable", "Digital-system control is unavailable.");
            selected.Send(New(kind, request.CommandId));
            logger.LogInformation("Digital-system command {Kind}, {CommandId}", kind, request.CommandId);
            return new(request.CommandId, true);
        }
    }

    public bool ApplyExternal(AdapterSession session, AdapterV1.DigitalSystemCommand command)
    {
        lock (gate)
        {
            if (selected?.Session != session || command.ContextId != contextId.ToString() || !Guid.TryParse(command.CommandId, out var commandId)) return true;
            // The lock is re-entrant, and passing the current contextId means the context check
            // always passes. Only the kind, command id and availability are checked here.
            try { Apply(command.Kind, new(commandId, contextId)); }
            catch (ContentException exception) { logger.LogWarning("External digital-system command {CommandId} from adapter {AdapterId} was rejected: {Error}", command.CommandId, session.AdapterId, exception.Message); }
            // Returns true whether the command was ignored, rejected or sent.
            return true;
        }
    }

    public bool Observe(AdapterSession session, AdapterV1.DigitalSystemObservation observation)
    {
        lock (gate)
        {
            // Revisions must strictly increase. If the stored revision is 5, an observation with
            // revision 5 is dropped and one with revision 6 is accepted.
            if (selected?.Session != session || observation.ContextId != contextId.ToString() || observation.Revision < 0 || observation.Revision <= observedRevision) return true;
            observedRevision = observation.Revision;
            state = observation.State switch
            {
                AdapterV1.DigitalSystemState.DigitalSystemTrackPowerOn => "track-power-on",
                AdapterV1.DigitalSystemState.DigitalSystemTrackPowerOff => "track-power-off",
                AdapterV1.DigitalSystemState.DigitalSystemEmergencyIdle => "emergency-idle",
                AdapterV1.DigitalSystemState.DigitalSystemBusy => "busy",
                AdapterV1.DigitalSystemState.DigitalSystemShutdown => "shutdown",
                AdapterV1.DigitalSystemState.DigitalSystemProgrammingMode => "programming-mode",
                AdapterV1.DigitalSystemState.DigitalSystemShortCircuit => "short-circuit",
                _ => "unknown",
            };
            // Any accepted observation makes control available, whatever state it reports.
            availability = "available";
            revision++;
            lastObserved = clock.GetUtcNow();
            _ = Notifications.Writer.TryWrite(SnapshotCore());
            return true;
        }
    }

    /// <summary>
    /// The sequence number grows across all commands and is never reset by Select or Configure.
    /// </summary>
    private AdapterV1.DigitalSystemCommand New(AdapterV1.DigitalSystemCommandKind kind, Guid id) => new()
    {
        Kind = kind, CommandId = id.ToString(), ContextId = contextId.ToString(), Sequence = ++sequence,
        TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
    };

    /// <summary>
    /// Pairs a session with its send delegate. Selection compares these records by value.
    /// </summary>
    private sealed record Transport(AdapterSession Session, Action<AdapterV1.DigitalSystemCommand> Send);
}
