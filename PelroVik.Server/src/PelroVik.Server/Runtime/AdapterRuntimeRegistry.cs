/*
 * Keeps an in-memory registry of adapters, one entry per adapter id, with every read and write
 * taken under a single lock. Each accepted change increments a revision counter, so readers can
 * tell whether a snapshot has moved. An adapter starts in Register as connecting and moves to
 * connected in SetCapabilities; only then are Heartbeat and SetHardwareStatus accepted. Disconnect
 * or CheckTimeouts ends the connection. Each call after Register must pass the session that
 * Register returned, so a session from an earlier connection cannot change a newer entry.
 */
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Domain;

namespace PelroVik.Server.Runtime;

public sealed class AdapterRuntimeRegistry
{
    private readonly TimeProvider timeProvider;
    private readonly ILogger<AdapterRuntimeRegistry> logger;
    private readonly object gate = new();
    /// <summary>
    /// Entries are replaced whole through record with-expressions and are never removed, so a
    /// disconnected adapter stays listed until it registers again.
    /// </summary>
    private readonly Dictionary<Guid, Entry> entries = new();
    /// <summary>
    /// Increases only on accepted changes; rejected calls leave it unchanged.
    /// </summary>
    private long revision;

    public AdapterRuntimeRegistry(TimeProvider timeProvider, ILogger<AdapterRuntimeRegistry> logger)
    {
        (this.timeProvider, this.logger) = (timeProvider, logger);
    }

    public long Revision { get { lock (gate) return revision; } }

    public IReadOnlyList<AdapterStatus> Snapshot()
    {
        // Copies into an array sorted by DisplayName so callers can enumerate it outside the lock.
        lock (gate) return entries.Values.Select(e => e.Status).OrderBy(e => e.DisplayName).ToArray();
    }

    public IReadOnlyList<RegisteredDigitalSystem> RegisteredSystems()
    {
        // Connecting entries are left out, so a system is listed only after its capabilities have
        // been set.
        lock (gate)
            return entries.Values
                .Where(e => e.State == AdapterConnectionState.Connected)
                .Select(e => new RegisteredDigitalSystem(e.Session, e.System))
                .ToArray();
    }

    public RegistrationResult Register(Register registration)
    {
        // All input checks run before the lock is taken, so malformed registrations never block
        // other callers.
        if (!Guid.TryParse(registration.AdapterId, out var adapterId) || adapterId == Guid.Empty)
            return new RegistrationResult(null, "AdapterId must be a non-empty UUID.");
        if (registration.ProtocolVersion != 1)
            return new RegistrationResult(null, "Unsupported adapter protocol version.");
        // Each of the four fields must be non-blank and at most 200 characters; for example, a
        // 201-character hostname is rejected.
        if (new[] { registration.AdapterType, registration.AdapterVersion, registration.Hostname, registration.DisplayName }
            .Any(value => string.IsNullOrWhiteSpace(value) || value.Length > 200))
            return new RegistrationResult(null, "Registration fields must contain between 1 and 200 characters.");
        var connection = registration.Connection;
        // A missing connection or a port of 0 or less gives a null port, and a port above 65535,
        // such as 70000, becomes -1 instead of being cast. The last argument records whether a
        // connection block was sent at all.
        var system = new DiscoveredDigitalSystem(
            adapterId,
            registration.AdapterType,
            registration.DisplayName,
            string.IsNullOrWhiteSpace(connection?.Host) ? null : connection.Host,
            connection is { Port: > 0 } ? connection.Port <= ushort.MaxValue ? (int)connection.Port : -1 : null,
            connection?.ControlPolicy,
            connection is not null);
        try
        {
            // This DigitalSystem is built only to run Validate on the host, port and control
            // policy, and is then discarded.
            new DigitalSystem(
                adapterId,
                new ContentMetadata("Adapter", "adapter", ""),
                system.Type,
                adapterId,
                true,
                default,
                default,
                100,
                system.Host,
                system.Port,
                system.ControlPolicy).Validate();
        }
        catch (Domain.ContentValidationException)
        {
            return new RegistrationResult(null, "Invalid digital-system registration settings.");
        }
        lock (gate)
        {
            // An adapter may register again only when its earlier entry is disconnected or in
            // error. The fresh session Guid makes the old session fail the check in TryActive.
            if (entries.TryGetValue(adapterId, out var previous) && previous.State is AdapterConnectionState.Connecting or AdapterConnectionState.Connected)
                return new RegistrationResult(null, "AdapterId already has an active connection.");
            var session = new AdapterSession(adapterId, Guid.NewGuid());
            var status = new AdapterStatus(adapterId, registration.AdapterType, registration.AdapterVersion, registration.ProtocolVersion,
                registration.Hostname, registration.DisplayName, "connecting", null, timeProvider.GetUtcNow(), null, null, null);
            entries[adapterId] = new Entry(session, status, AdapterConnectionState.Connecting, system);
            revision++;
            logger.LogInformation("Adapter {AdapterId} {Action}, session {SessionId}", adapterId, previous is null ? "registered" : "reconnecting", session.SessionId);
            return new RegistrationResult(session, null);
        }
    }

    public bool SetCapabilities(AdapterSession session, AdapterCapabilities capabilities)
    {
        lock (gate)
        {
            if (!TryActive(session, out var entry)) return false;
            // Moves connecting to connected; a second call while connected only replaces the
            // capabilities.
            entries[session.AdapterId] = entry with { State = AdapterConnectionState.Connected, Status = entry.Status with { Capabilities = capabilities, Status = "connected" } };
            revision++;
            return true;
        }
    }

    public bool Heartbeat(AdapterSession session)
    {
        lock (gate)
        {
            // A heartbeat sent before capabilities are set is refused.
            if (!TryActive(session, out var entry) || entry.State != AdapterConnectionState.Connected) return false;
            entries[session.AdapterId] = entry with { Status = entry.Status with { LastHeartbeatUtc = timeProvider.GetUtcNow() } };
            revision++;
            return true;
        }
    }

    public bool SetHardwareStatus(AdapterSession session, HardwareConnectionObservation observation)
    {
        // Null values pass this check; only values longer than 500 characters are rejected.
        if (new[] { observation.State, observation.Endpoint, observation.ProtocolVersion, observation.ApplicationVersion,
            observation.HardwareVersion, observation.Reason }.Any(value => value?.Length > 500))
            return false;
        DateTimeOffset timestamp;
        // A timestamp outside the range DateTimeOffset supports is refused rather than thrown.
        try { timestamp = DateTimeOffset.FromUnixTimeMilliseconds(observation.TimestampUnixMs); }
        catch (ArgumentOutOfRangeException) { return false; }
        lock (gate)
        {
            if (!TryActive(session, out var entry) || entry.State != AdapterConnectionState.Connected) return false;
            var previous = entry.Status.Hardware;
            // A blank field keeps the value from the previous hardware status. With no previous
            // status, " " becomes "" and null becomes "".
            string Keep(string value, Func<AdapterHardwareStatus, string> selector) =>
                string.IsNullOrWhiteSpace(value) && previous is not null ? selector(previous) : value?.Trim() ?? "";
            var hardware = new AdapterHardwareStatus(
                observation.Available,
                Keep(observation.State, value => value.State),
                Keep(observation.Endpoint, value => value.Endpoint),
                Keep(observation.ProtocolVersion, value => value.ProtocolVersion),
                Keep(observation.ApplicationVersion, value => value.ApplicationVersion),
                Keep(observation.HardwareVersion, value => value.HardwareVersion),
                timestamp,
                string.IsNullOrWhiteSpace(observation.Reason) ? null : observation.Reason.Trim());
            // The adapter's Reason mirrors the hardware reason only while the hardware is
            // unavailable, and is cleared when it becomes available.
            entries[session.AdapterId] = entry with { Status = entry.Status with { Hardware = hardware, Reason = hardware.Available ? null : hardware.Reason } };
            revision++;
            return true;
        }
    }

    public void Disconnect(AdapterSession session, string reason, bool error = false)
    {
        lock (gate)
        {
            if (!TryActive(session, out var entry)) return;
            // The error flag picks both the Error state and the "error" status text. A session
            // that is no longer active is ignored without any effect.
            entries[session.AdapterId] = entry with { State = error ? AdapterConnectionState.Error : AdapterConnectionState.Disconnected, Status = entry.Status with { Status = error ? "error" : "disconnected", Reason = reason } };
            revision++;
            logger.LogInformation("Adapter {AdapterId} disconnected: {Reason}", session.AdapterId, reason);
        }
    }

    public void CheckTimeouts(TimeSpan timeout)
    {
        lock (gate)
        {
            // The array copy is needed because Disconnect writes to entries during the loop; it
            // takes the same lock again, which the owning thread may do. Age is counted from the
            // last heartbeat, or from the connection time if none has arrived, so a connecting
            // adapter that never sends capabilities also times out.
            foreach (var entry in entries.Values.ToArray())
                if (entry.State is AdapterConnectionState.Connecting or AdapterConnectionState.Connected &&
                    timeProvider.GetUtcNow() - (entry.Status.LastHeartbeatUtc ?? entry.Status.ConnectedAtUtc) >= timeout)
                {
                    logger.LogWarning("Adapter {AdapterId} heartbeat timeout", entry.Session.AdapterId);
                    Disconnect(entry.Session, "Heartbeat timeout");
                }
        }
    }

    /// <summary>
    /// The caller must already hold gate. An entry counts as active only when its stored session
    /// equals the given one and it is connecting or connected.
    /// </summary>
    private bool TryActive(AdapterSession session, out Entry entry)
    {
        if (entries.TryGetValue(session.AdapterId, out entry!) && entry.Session == session &&
            entry.State is AdapterConnectionState.Connecting or AdapterConnectionState.Connected) return true;
        entry = null!;
        return false;
    }

    /// <summary>
    /// State drives the transitions, while Status is the copy exposed to readers and carries
    /// matching status text.
    /// </summary>
    private sealed record Entry(AdapterSession Session, AdapterStatus Status, AdapterConnectionState State,
        DiscoveredDigitalSystem System);
}
