/*
 * Keeps one logical session with a Märklin station alive, reconnecting with backoff, and exposes
 * it as Current with a text State. Each loop pass builds and initializes a session, publishes it
 * through SessionChanged and then waits on its Faulted task. When that task ends, the error path
 * runs. The finally block clears Current, which raises SessionChanged with null, unhooks the
 * health handler and disposes the session. The probe methods open throwaway sessions from copied
 * options and never touch Current.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Sockets;
using PelroVik.Adapter.Core;
using PelroVik.Protocol.MarklinCan;

namespace PelroVik.Adapter.Marklin;

public sealed class MarklinConnectionService(
    IOptions<MarklinOptions> options, IMarklinTransportFactory transports,
    MarklinCanDiagnostics diagnostics,
    MarklinCanFrameMonitor monitor, TimeProvider clock, ILoggerFactory loggerFactory,
    ILogger<MarklinConnectionService> logger) : BackgroundService
{
    /// <summary>
    /// Guards only the current session reference; State is written without it.
    /// </summary>
    private readonly object gate = new();
    private MarklinSession? current;
    public MarklinSession? Current
    {
        get
        {
            lock (gate) { return current; }
        }
    }
    /// <summary>
    /// Holds "offline", "connecting" or "online", or the lowercased name of the session health
    /// reported by SessionHealthChanged.
    /// </summary>
    public string State { get; private set; } = "offline";
    public event Action<MarklinSession?>? SessionChanged;
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Counts consecutive failed or lost sessions. It is reset once a session comes online, so
        // the next backoff starts again from the minimum.
        var attempt = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            MarklinSession? session = null;
            try
            {
                State = "connecting"; logger.LogInformation("Connecting to Märklin station at {Host}:{Port} via UDP; listening on {Bind}:{ReceivePort}",
                    options.Value.Host, options.Value.SendPort, options.Value.LocalBindAddress, options.Value.ReceivePort);
                session = await ConnectSessionAsync(options.Value, stoppingToken);
                session.HealthChanged += SessionHealthChanged;
                State = "online"; SetCurrent(session); attempt = 0;
                logger.LogInformation("Märklin station online: {Variant}, {ParticipantCount} CAN participants, {RosterCount} roster entries",
                    session.StationCapabilities.Variant, session.Participants.Count, session.Roster.Count);
                await session.Faulted.WaitAsync(stoppingToken);
                // When Faulted completes without an error, this exception sends the loop down the
                // same Handled path as a transport failure. A faulted Faulted task rethrows its
                // own error through WaitAsync.
                throw new IOException("Märklin logical session ended.");
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception error) when (Handled(error))
            {
                // Only exception types accepted by Handled are retried; any other exception leaves
                // the loop and ends the service.
                State = "offline"; logger.LogWarning("Märklin station session lost ({ErrorType})", error.GetType().Name);
            }
            finally
            {
                // TakeCurrent returns the session only if it was published. Otherwise the else
                // branch disposes the unpublished one, so each session is disposed once.
                var stopped = TakeCurrent();
                if (session is not null) session.HealthChanged -= SessionHealthChanged;
                if (stopped is not null) await stopped.DisposeAsync();
                else if (session is not null) await session.DisposeAsync();
            }
            if (stoppingToken.IsCancellationRequested) break;
            // The first delay uses attempt 0, and the counter grows with each failure.
            // Random.Shared supplies the jitter input.
            var delay = ReconnectBackoff.Calculate(attempt++, TimeSpan.FromMilliseconds(options.Value.ReconnectMinimumMs),
                TimeSpan.FromMilliseconds(options.Value.ReconnectMaximumMs), Random.Shared.NextDouble());
            logger.LogInformation("Märklin station reconnect in {DelayMs} ms", delay.TotalMilliseconds);
            // The wait runs on the injected TimeProvider and ends early on shutdown.
            await Task.Delay(delay, clock, stoppingToken);
        }
    }
    /// <summary>
    /// If InitializeAsync throws, the new session is disposed before rethrowing, so callers only
    /// ever receive an initialized session.
    /// </summary>
    public async Task<MarklinSession> ConnectSessionAsync(MarklinOptions value, CancellationToken cancellationToken)
    {
        var session = new MarklinSession(transports.Create(value), value, diagnostics, monitor,
            clock, loggerFactory.CreateLogger<MarklinSession>(), cancellationToken);
        try { await session.InitializeAsync(cancellationToken); }
        catch { await session.DisposeAsync(); throw; }
        return session;
    }
    public async Task<MarklinConnectionProbe> TestConnectionAsync(CancellationToken cancellationToken)
        => await ProbeAsync(Copy(options.Value), cancellationToken);
    /// <summary>
    /// If the live session is Online and the target matches the configured host
    /// (case-insensitively) and send port, the result comes from that session without opening a
    /// second one. Otherwise a copy of the options is probed with host and port overridden, so the
    /// shared options stay unchanged.
    /// </summary>
    public async Task<MarklinConnectionProbe> TestConnectionAsync(string host, int sendPort, CancellationToken cancellationToken)
    {
        var session = Current;
        if (session?.Health == MarklinSessionHealth.Online && host.Equals(options.Value.Host, StringComparison.OrdinalIgnoreCase) &&
            sendPort == options.Value.SendPort) return new(session.StationCapabilities, session.Participants, session.Roster,
            session.SystemState, session.LocalEndpoint, session.RemoteEndpoint);
        var candidate = Copy(options.Value); candidate.Host = host; candidate.SendPort = sendPort;
        return await ProbeAsync(candidate, cancellationToken);
    }
    /// <summary>
    /// The session lives only long enough to build the result and is disposed in finally, even if
    /// building the result throws.
    /// </summary>
    private async Task<MarklinConnectionProbe> ProbeAsync(MarklinOptions value, CancellationToken cancellationToken)
    {
        var session = await ConnectSessionAsync(value, cancellationToken);
        try { return new(session.StationCapabilities, session.Participants, session.Roster,
            session.SystemState, session.LocalEndpoint, session.RemoteEndpoint); }
        finally { await session.DisposeAsync(); }
    }
    /// <summary>
    /// For example, a health value of Online becomes "online".
    /// </summary>
    private void SessionHealthChanged(MarklinSessionHealth health) => State = health.ToString().ToLowerInvariant();
    private void SetCurrent(MarklinSession value)
    { lock (gate) current = value; SessionChanged?.Invoke(value); }
    private MarklinSession? TakeCurrent()
    {
        MarklinSession? value;
        lock (gate) { value = current; current = null; }
        // Listeners are told about the cleared session outside the lock, and only if one was
        // actually set.
        if (value is not null) SessionChanged?.Invoke(null); return value;
    }
    private static bool Handled(Exception exception) => exception is IOException or TimeoutException or SocketException or MarklinCanProtocolException or InvalidOperationException or ArgumentException or NotSupportedException;
    /// <summary>
    /// Builds a field-by-field copy, so probe overrides never change the configured options
    /// instance.
    /// </summary>
    private static MarklinOptions Copy(MarklinOptions value) => new()
    {
        Host = value.Host, Transport = value.Transport, ReceivePort = value.ReceivePort, SendPort = value.SendPort, LocalBindAddress = value.LocalBindAddress, DestinationMode = value.DestinationMode, CanUid = value.CanUid, StationVariantHint = value.StationVariantHint,
        RequestTimeoutMs = value.RequestTimeoutMs, ConfigStreamTimeoutMs = value.ConfigStreamTimeoutMs, DiscoveryWindowMs = value.DiscoveryWindowMs,
        PingIntervalSeconds = value.PingIntervalSeconds, DegradedAfterSeconds = value.DegradedAfterSeconds, OfflineAfterSeconds = value.OfflineAfterSeconds,
        ReconnectMinimumMs = value.ReconnectMinimumMs, ReconnectMaximumMs = value.ReconnectMaximumMs, AccessoryPulseMs = value.AccessoryPulseMs,
        ProtocolMonitorCapacity = value.ProtocolMonitorCapacity, CapturePath = value.CapturePath};
}
