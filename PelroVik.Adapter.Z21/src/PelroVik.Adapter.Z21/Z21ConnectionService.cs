/*
 * Keeps one live Z21 session, reconnecting after a delay whenever it ends, and publishes it
 * through Current, State and SessionChanged. Each loop pass creates and initializes a session,
 * makes it current and waits until it faults. The fault then takes the same path as a listed
 * connection error: the finally block clears Current, raises SessionChanged with null, detaches
 * the handlers and disposes the session before the delay. The TestConnection methods open a
 * separate session that never becomes current, read its identity data and dispose it.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelroVik.Adapter.Core;
using PelroVik.Protocol.Z21;
namespace PelroVik.Adapter.Z21;

public sealed class Z21ConnectionService(
    IOptions<Z21Options> options, IZ21TransportFactory transports,
    PelroVik.Protocol.Z21.Z21Diagnostics diagnostics, PelroVik.Protocol.Z21.Z21ProtocolMonitor monitor,
    TimeProvider clock, ILoggerFactory loggerFactory, ILogger<Z21ConnectionService> logger) : BackgroundService
{
    private readonly object gate = new();
    private Z21Session? current;
    public Z21Session? Current { get { lock (gate) return current; } }
    public string Host => options.Value.Host;
    public int Port => options.Value.Port;
    public string State { get; private set; } = "offline";
    public event Action<Z21Session?>? SessionChanged;
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var attempt = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            Z21Session? session = null;
            try
            {
                State = "connecting";
                logger.LogInformation("Connecting to Z21 at {Host}:{Port} via UDP", Host, Port);
                session = await ConnectSessionAsync(stoppingToken);
                session.HealthChanged += SessionHealthChanged;
                session.Recovered += SessionRecovered;
                State = "online";
                // Resetting attempt here means the backoff grows only over consecutive attempts
                // that never reach online; the first retry after a working session uses attempt 0.
                SetCurrent(session); attempt = 0;
                logger.LogInformation("Z21 online: {Hardware}, firmware {Firmware}, serial {Serial}",
                    session.HardwareInfo.HardwareType, session.Firmware, session.SerialNumber);
                await session.Faulted.WaitAsync(stoppingToken);
                // A session fault becomes an IOException so it follows the same offline-and-retry
                // path as transport errors.
                throw new IOException("Z21 logical session ended.");
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is IOException or TimeoutException or SocketException
                or PelroVik.Protocol.Z21.Z21ProtocolException or InvalidOperationException)
            {
                // Reached only for the listed exception types; cancellation of the stopping token
                // breaks out instead, and any other exception leaves ExecuteAsync once the finally
                // block has run.
                State = "offline";
                logger.LogWarning("Z21 session lost ({ErrorType})", ex.GetType().Name);
            }
            finally
            {
                var retired = TakeCurrent();
                if (session is not null) session.HealthChanged -= SessionHealthChanged;
                if (session is not null) session.Recovered -= SessionRecovered;
                // Normally the retired session is the same object as session; the else branch
                // disposes a session that was created but not yet made current.
                if (retired is not null) await retired.DisposeAsync();
                else if (session is not null) await session.DisposeAsync();
            }
            if (stoppingToken.IsCancellationRequested) break;
            diagnostics.Reconnect();
            // The random value in [0,1) goes to the backoff calculation together with the
            // configured minimum and maximum milliseconds.
            var delay = ReconnectBackoff.Calculate(attempt++, TimeSpan.FromMilliseconds(options.Value.ReconnectMinimumMs),
                TimeSpan.FromMilliseconds(options.Value.ReconnectMaximumMs), Random.Shared.NextDouble());
            logger.LogInformation("Z21 reconnect in {DelayMs} ms", delay.TotalMilliseconds);
            // Passing the TimeProvider lets the wait follow a substituted clock; cancellation
            // during this wait ends ExecuteAsync by throwing.
            await Task.Delay(delay, clock, stoppingToken);
        }
    }

    public async Task<Z21Session> ConnectSessionAsync(CancellationToken cancellationToken)
    {
        var session = new Z21Session(transports.Create(), options.Value, diagnostics,
            monitor, clock, loggerFactory.CreateLogger<Z21Session>(), cancellationToken);
        await session.InitializeAsync(cancellationToken);
        return session;
    }

    public async Task<Z21ConnectionProbe> TestConnectionAsync(CancellationToken cancellationToken)
    {
        await using var session = await ConnectSessionAsync(cancellationToken);
        return new(session.SerialNumber, session.HardwareInfo, session.Firmware,
            session.Code, session.SystemState, session.BroadcastFlags);
    }

    public async Task<Z21ConnectionProbe> TestConnectionAsync(string host, int port,
        CancellationToken cancellationToken)
    {
        // Host is compared case-insensitively; a match reuses the configured connection path
        // instead of building new options.
        if (host.Equals(Host, StringComparison.OrdinalIgnoreCase) && port == Port)
            return await TestConnectionAsync(cancellationToken);
        var original = options.Value;
        // Only the listed settings carry over; every other Z21Options property keeps the value a
        // new instance starts with.
        var candidate = new Z21Options
        {
            Host = host, Port = port,
            RequestTimeoutMs = original.RequestTimeoutMs,
            KeepAliveSeconds = original.KeepAliveSeconds,
            DegradedAfterSeconds = original.DegradedAfterSeconds,
            OfflineAfterSeconds = original.OfflineAfterSeconds,
            EnableCanFeedback = original.EnableCanFeedback,
            EnableLocoNetGateway = original.EnableLocoNetGateway,
            EnableAllLocomotiveBroadcast = original.EnableAllLocomotiveBroadcast,
            EnableAllRailComBroadcast = original.EnableAllRailComBroadcast,
        };
        var transport = new UdpZ21Transport(host, port, 0, 65535);
        await using var session = new Z21Session(
            transport, candidate, diagnostics, monitor, clock,
            loggerFactory.CreateLogger<Z21Session>(), cancellationToken);
        await session.InitializeAsync(cancellationToken);
        // The probe record is built before await using disposes the session, so it holds values
        // read while the session was open.
        return new(session.SerialNumber, session.HardwareInfo, session.Firmware,
            session.Code, session.SystemState, session.BroadcastFlags);
    }
    private void SessionHealthChanged(Z21SessionHealth health)
    {
        // State becomes the lower-case name of the health value, and listeners receive the session
        // that is already current.
        State = health.ToString().ToLowerInvariant(); SessionChanged?.Invoke(Current);
    }
    private void SessionRecovered() { State = "online"; SessionChanged?.Invoke(Current); }
    private void SetCurrent(Z21Session session)
    {
        // The lock covers only the assignment, so SessionChanged is raised outside it.
        lock (gate) current = session; SessionChanged?.Invoke(session);
    }
    private Z21Session? TakeCurrent()
    {
        Z21Session? session;
        lock (gate) { session = current; current = null; }
        // The null notification fires only when a session was actually current, so repeated
        // failures before going online raise no extra events.
        if (session is not null) SessionChanged?.Invoke(null);
        return session;
    }
}

/// <summary>
/// Snapshot of the identity and state data read from an initialized probe session.
/// </summary>
public sealed record Z21ConnectionProbe(
    uint SerialNumber, PelroVik.Protocol.Z21.Z21HardwareInfoMessage HardwareInfo,
    Z21FirmwareVersion Firmware, PelroVik.Protocol.Z21.Z21CodeMessage Code,
    PelroVik.Protocol.Z21.Z21SystemStateMessage SystemState, PelroVik.Protocol.Z21.Z21BroadcastFlags BroadcastFlags);
