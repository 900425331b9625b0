/*
 * Tracks feedback port observations from adapter sessions and decides which live session serves
 * each configured feedback system index. Configure sets the source list, Attach, Detach and
 * SetHardwareAvailability keep the set of live sessions, and Tick matches sources against
 * connected feedback-capable adapters to rebuild the selection. Observe passes feedback messages
 * to Apply, which keeps per-session port state and a bounded, sequenced history. One lock guards
 * all state, and changes to the published view call Publish, which bumps a version and writes a
 * snapshot to the notification channel.
 */
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;
using System.Threading.Channels;

namespace PelroVik.Server.Runtime;

public sealed class FeedbackRuntimeRegistry(IActiveSetupContext active)
{
    /// <summary>
    /// Upper bound on retained history entries; Apply drops the oldest beyond it.
    /// </summary>
    public const int HistoryCapacity = 2000;
    private readonly object gate = new();
    private readonly Dictionary<Guid, AdapterSession> sessions = [];
    /// <summary>
    /// A missing entry counts as available, because Tick and Observe read it with a default of
    /// true.
    /// </summary>
    private readonly Dictionary<Guid, bool> hardwareAvailability = [];
    /// <summary>
    /// Keyed by session instance rather than adapter id, so state from a replaced session can be
    /// discarded.
    /// </summary>
    private readonly Dictionary<AdapterSession, Dictionary<Key, FeedbackPortRuntimeState>> observations = [];
    private readonly Dictionary<int, AdapterSession> selected = [];
    private readonly Queue<FeedbackUpdate> history = [];
    private FeedbackSourceConfiguration[] configured = [];
    private bool simulatorFallback;
    /// <summary>
    /// The sequence numbers history entries and is not reset by Configure, while version counts
    /// published snapshots.
    /// </summary>
    private long setupRevision, version, sequence;
    /// <summary>
    /// Regenerated whenever Configure clears history, so readers can tell earlier sequence numbers
    /// belong to a discarded history.
    /// </summary>
    private Guid contextId = Guid.NewGuid();
    /// <summary>
    /// Unbounded, so TryWrite inside the lock is not refused for lack of capacity.
    /// </summary>
    public Channel<FeedbackControlSnapshot> Notifications { get; } = Channel.CreateUnbounded<FeedbackControlSnapshot>(new() { SingleReader = true });

    public FeedbackControlSnapshot Snapshot() { lock (gate) return SnapshotCore(); }
    /// <summary>
    /// Flags a gap when after is ahead of the current sequence or older entries were trimmed: with
    /// history holding 51..2050, after=40 flags a gap (40 &lt; 50) but after=50 does not.
    /// </summary>
    public FeedbackDiagnosticsSnapshot Diagnostics(long after = 0) { lock (gate) return new(SnapshotCore(), history.Where(value => value.Sequence > after).ToArray(), sequence, after > sequence || (after > 0 && history.TryPeek(out var first) && after < first.Sequence - 1), HistoryCapacity, contextId); }
    /// <summary>
    /// An adapter id becomes a single source at index 1 with an empty name; a null id means no
    /// sources and allows the simulator fallback.
    /// </summary>
    public void Configure(Guid? adapterId, long? revision = null) => Configure(adapterId is { } id ? [new(1, id, "")] : Array.Empty<FeedbackSourceConfiguration>(), revision, adapterId is null);
    public void Configure(IReadOnlyList<FeedbackSourceConfiguration> sources, long? revision = null, bool allowSimulator = false)
    {
        // Validation runs before the lock, so rejected input leaves state untouched.
        if (sources.Any(s => s.SystemIndex < 1) || sources.Select(s => s.SystemIndex).Distinct().Count() != sources.Count || sources.Select(s => s.AdapterId).Distinct().Count() != sources.Count) throw new ArgumentException("Feedback source indices and adapters must be unique.", nameof(sources));
        lock (gate)
        {
            var r = revision ?? active.Snapshot.Revision;
            var next = sources.OrderBy(s => s.SystemIndex).ToArray();
            // Repeating the same configuration is a no-op, keeping history and context id intact.
            if (configured.SequenceEqual(next) && setupRevision == r && simulatorFallback == allowSimulator) return;
            // Selection is cleared here and rebuilt by the next Tick.
            setupRevision = r; configured = next; simulatorFallback = allowSimulator; selected.Clear();
            history.Clear();
            contextId = Guid.NewGuid();
            Publish();
        }
    }

    public void Attach(AdapterSession session)
    {
        // A new session for an adapter drops any older session's observations, starts empty and
        // removes its selection so Tick reselects using the new session.
        lock (gate) { sessions[session.AdapterId] = session; hardwareAvailability[session.AdapterId] = true; foreach (var observation in observations.Keys.Where(s => s.AdapterId == session.AdapterId).ToArray()) observations.Remove(observation); observations[session] = []; RemoveSelection(session.AdapterId); }
    }
    public void Detach(AdapterSession session)
    {
        lock (gate)
        {
            // Observations go regardless, but the rest runs only if this is still the live
            // session, so a late detach of a replaced session leaves the new one alone.
            observations.Remove(session);
            if (!sessions.TryGetValue(session.AdapterId, out var live) || live != session) return;
            sessions.Remove(session.AdapterId); hardwareAvailability.Remove(session.AdapterId);
            RemoveSelection(session.AdapterId);
        }
    }
    private void RemoveSelection(Guid adapterId)
    {
        var removed = selected.Where(s => s.Value.AdapterId == adapterId).Select(s => s.Key).ToArray();
        foreach (var key in removed) selected.Remove(key);
        // Publishes only when a selection actually disappeared.
        if (removed.Length > 0) Publish();
    }
    public void Tick(IReadOnlyList<AdapterStatus> adapters)
    {
        lock (gate)
        {
            // An adapter without an availability entry is treated as available.
            var eligible = adapters.Where(a => a.Status == "connected" && a.Capabilities?.Feedback == true && hardwareAvailability.GetValueOrDefault(a.AdapterId, true)).ToArray();
            var fallback = configured;
            // Fallback applies only with no configured sources and exactly one eligible simulator;
            // two simulators give no selection.
            if (simulatorFallback && configured.Length == 0)
            {
                var simulators = eligible.Where(a => a.AdapterType == "simulator").ToArray();
                if (simulators.Length == 1) fallback = [new(1, simulators[0].AdapterId, simulators[0].DisplayName)];
            }
            // A source is selected only if its adapter is eligible and has an attached session;
            // indices are unique from Configure's validation.
            var next = fallback.Where(s => eligible.Any(a => a.AdapterId == s.AdapterId) && sessions.ContainsKey(s.AdapterId)).ToDictionary(s => s.SystemIndex, s => sessions[s.AdapterId]);
            // Same sessions at the same indices means nothing to publish.
            if (next.Count == selected.Count && next.All(pair => selected.GetValueOrDefault(pair.Key) == pair.Value)) return;
            // Deselected sessions lose stored state, which later messages rebuild from empty.
            foreach (var session in selected.Values.Where(s => !next.ContainsValue(s))) observations.Remove(session);
            selected.Clear();
            foreach (var pair in next) selected[pair.Key] = pair.Value;
            Publish();
        }
    }
    public void SetHardwareAvailability(AdapterSession session, bool available)
    {
        lock (gate)
        {
            // Calls for a session that is no longer live are ignored.
            if (!sessions.TryGetValue(session.AdapterId, out var live) || live != session) return;
            hardwareAvailability[session.AdapterId] = available;
            if (!available) { observations.Remove(session); RemoveSelection(session.AdapterId); }
        }
    }
    public bool Observe(AdapterSession session, AdapterMessage message)
    {
        // False lets the caller handle other payloads; true means the message was consumed, even
        // when discarded below.
        if (message.PayloadCase is not AdapterMessage.PayloadOneofCase.FeedbackStateChanged and not AdapterMessage.PayloadOneofCase.FeedbackFullStateSnapshot) return false;
        lock (gate)
        {
            if (!sessions.TryGetValue(session.AdapterId, out var live) || live != session || !hardwareAvailability.GetValueOrDefault(session.AdapterId, true)) return true;
            if (!observations.TryGetValue(session, out var feedback)) observations[session] = feedback = [];
            // A full snapshot replaces stored state and counts as a change even if it is empty;
            // clearing first lets it accept any revision.
            var initial = message.PayloadCase == AdapterMessage.PayloadOneofCase.FeedbackFullStateSnapshot;
            var changed = initial;
            if (initial)
            {
                feedback.Clear();
                foreach (var value in message.FeedbackFullStateSnapshot.Feedback) changed |= Apply(session, feedback, value, true);
            }
            else changed = Apply(session, feedback, message.FeedbackStateChanged, false);
            // Unselected sessions update their state silently.
            if (changed && selected.ContainsValue(session)) Publish();
            return true;
        }
    }
    private bool Apply(AdapterSession session, Dictionary<Key, FeedbackPortRuntimeState> feedback, FeedbackObservation observation, bool initial)
    {
        // Rejects blank or over-120-character references, negative port or revision, and
        // timestamps outside the range FromUnixTimeMilliseconds accepts.
        if (string.IsNullOrWhiteSpace(observation.ModuleReference) || observation.ModuleReference.Length > 120 || observation.Port < 0 || observation.Revision < 0 || observation.TimestampUnixMs is < -62135596800000 or > 253402300799999) return false;
        var key = new Key(observation.ModuleReference, observation.Port);
        // Duplicate or stale revisions are dropped: with 5 stored, 5 and 4 are rejected, 6
        // accepted.
        if (feedback.TryGetValue(key, out var previous) && observation.Revision <= previous.SourceRevision) return false;
        var rail = observation.Railcom is null ? null : new RailComRuntimeState(observation.Railcom.Port, observation.Railcom.Address, observation.Railcom.Direction);
        var state = new FeedbackPortRuntimeState(observation.ModuleReference, observation.Port, observation.Occupied, rail, observation.Revision, DateTimeOffset.FromUnixTimeMilliseconds(observation.TimestampUnixMs), 1);
        feedback[key] = state;
        // Configured index first, else the selected index (covering simulator fallback); with
        // neither the default key 0 skips history.
        var systemIndex = configured.FirstOrDefault(s => s.AdapterId == session.AdapterId)?.SystemIndex ?? selected.FirstOrDefault(s => s.Value == session).Key;
        if (systemIndex > 0)
        {
            // Sequence advances only for recorded entries.
            history.Enqueue(new(++sequence, session.AdapterId, state with { SystemIndex = systemIndex }, initial));
            while (history.Count > HistoryCapacity) history.Dequeue();
        }
        return true;
    }
    private void Publish() { version++; Notifications.Writer.TryWrite(SnapshotCore()); }
    private FeedbackControlSnapshot SnapshotCore()
    {
        // A source is available when its index currently has a selected session.
        var sources = configured.Select(s => new FeedbackSourceStatus(s.SystemIndex, s.AdapterId, s.Name, selected.ContainsKey(s.SystemIndex) ? "available" : "unavailable")).ToArray();
        // Stamps each state with its system index and sorts by index, ordinal module reference,
        // then port for a stable order.
        var all = selected.SelectMany(pair => observations.TryGetValue(pair.Value, out var feedback) ? feedback.Values.Select(value => value with { SystemIndex = pair.Key }) : Array.Empty<FeedbackPortRuntimeState>()).OrderBy(value => value.SystemIndex).ThenBy(value => value.ModuleReference, StringComparer.Ordinal).ThenBy(value => value.Port).ToArray();
        // An adapter id is reported only when exactly one source is selected.
        return new(active.Snapshot.RuntimeId, selected.Count == 1 ? selected.Values.Single().AdapterId : null, selected.Count > 0 ? "available" : "unavailable", version, all, setupRevision, sources);
    }
    private readonly record struct Key(string ModuleReference, int Port);
}
