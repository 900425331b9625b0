/*
 * Keeps one live ECoS session, reconnecting with backoff whenever it is lost, and offers short
 * separate connections for tests and roster reads. Each pass of the loop builds a transport,
 * dispatcher, client, control manager and session, publishes the session through Current and
 * SessionChanged, then waits until the dispatcher reports a fault. The session is then withdrawn
 * and disposed, and the loop waits before it tries again.
 */
namespace PelroVik.Adapter.ECoS;

using PelroVik.Adapter.Core;
using PelroVik.Protocol.ECoS;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Sockets;

public sealed class ECoSConnectionService(
    IOptions<ECoSOptions> options,
    ECoSDiagnostics diagnostics,
    ECoSProtocolMonitor monitor,
    TimeProvider clock,
    ILogger<ECoSConnectionService> logger) : BackgroundService
{
    /// <summary>
    /// Guards current, which the loop writes and other threads read through Current.
    /// </summary>
    private readonly object gate = new();
    private ECoSSession? current;

    public ECoSSession? Current { get { lock (gate) return current; } }
    public string Host { get { return options.Value.Host; } }
    public int Port { get { return options.Value.Port; } }
    /// <summary>
    /// Moves through "connecting", "online" and "disconnected"; it is written only by the loop.
    /// </summary>
    public string State { get; private set; } = "disconnected";
    public string? LastError { get; private set; }
    public int Reconnects { get; private set; }
    /// <summary>
    /// Raised with the new session when one goes online and with null each time a session is taken
    /// down.
    /// </summary>
    public event Action<ECoSSession?>? SessionChanged;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Reset to zero once a session comes online, so after a drop the next wait is computed
        // from attempt 0 again.
        var attempt = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                State = "connecting";
                logger.LogInformation("Connecting to ECoS at {Host}:{Port}", options.Value.Host, options.Value.Port);
                var (session, faulted) = await ConnectSessionAsync(options.Value.Host, options.Value.Port, stoppingToken);
                State = "online";
                LastError = null;
                SetCurrent(session);
                attempt = 0;
                logger.LogInformation("ECoS online, protocol {ProtocolVersion}, application {ApplicationVersion}, hardware {HardwareVersion}", session.DeviceInformation.ProtocolVersion, session.DeviceInformation.ApplicationVersion, session.DeviceInformation.HardwareVersion);
                var optionalInventoryWarning = session.DeviceInventoryWarning;
                if (optionalInventoryWarning is not null) logger.LogWarning("ECoS optional device inventory unavailable: {Reason}", optionalInventoryWarning);
                // Waits until the dispatcher reports a fault, which is rethrown here and handled
                // by the catch clauses below.
                await faulted.Task.WaitAsync(stoppingToken);
                throw new IOException("ECoS protocol session ended.");
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception) when (exception is IOException or SocketException or TimeoutException or ECoSProtocolException or ECoSCommandException)
            {
                State = "disconnected";
                LastError = exception.Message;
                logger.LogWarning("ECoS connection lost ({ErrorType}): {Reason}", exception.GetType().Name, LastError);
            }
            finally
            {
                // Runs on every path, including cancellation, so a published session is always
                // disposed and subscribers always hear null.
                var stale = TakeCurrent();
                if (stale is not null) await stale.DisposeAsync();
            }

            if (stoppingToken.IsCancellationRequested) return;
            Reconnects++;
            diagnostics.Reconnect();
            // The attempt counter is passed before it is incremented, so the first retry uses 0,
            // and it keeps growing while connects fail.
            var delay = ReconnectBackoff.Calculate(attempt++, TimeSpan.FromMilliseconds(options.Value.ReconnectMinimumMs), TimeSpan.FromMilliseconds(options.Value.ReconnectMaximumMs), Random.Shared.NextDouble());
            logger.LogInformation("ECoS reconnect in {DelayMs} ms", delay.TotalMilliseconds);
            await Task.Delay(delay, clock, stoppingToken);
        }
    }

    /// <summary>
    /// Builds and initializes a full session and hands back the completion source that the
    /// dispatcher faults.
    /// </summary>
    private async Task<(ECoSSession Session, TaskCompletionSource Faulted)> ConnectSessionAsync(string host, int port, CancellationToken cancellationToken)
    {
        var transport = new TcpECoSTransport(host, port, TimeSpan.FromMilliseconds(options.Value.ConnectTimeoutMs), clock);
        ECoSCommandDispatcher? dispatcher = null;
        try
        {
            await transport.ConnectAsync(cancellationToken);
            dispatcher = new ECoSCommandDispatcher(transport, new ECoSDispatcherOptions(TimeSpan.FromMilliseconds(options.Value.CommandTimeoutMs)), diagnostics, monitor, clock);
            // Continuations run asynchronously, so the loop's wake-up does not run inline on the
            // dispatcher's fault path.
            var faulted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Subscribed before Start, so a fault raised while the dispatcher starts is still
            // caught.
            dispatcher.Faulted += exception => faulted.TrySetException(exception);
            dispatcher.Start();
            var client = new ECoSProtocolClient(dispatcher, options.Value.FunctionDiscoveryMaximum);
            var manager = new ECoSControlManager(client, options.Value.ControlPolicy, TimeSpan.FromMilliseconds(options.Value.ControlIdleReleaseMs), diagnostics, clock);
            var session = new ECoSSession(client, dispatcher, manager);
            await session.InitializeAsync(cancellationToken);
            return (session, faulted);
        }
        catch when (dispatcher is not null)
        {
            await dispatcher.DisposeAsync();
            throw;
        }
        catch
        {
            await transport.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Uses its own connection to any host and port, apart from the live session, though the
    /// traffic still counts in diagnostics and the monitor.
    /// </summary>
    public async Task<(ECoSDeviceInformation DeviceInformation, ECoSSystemState SystemState)> TestConnectionAsync(string host, int port, CancellationToken cancellationToken) => await ReadOnlyAsync(host, port, async client =>
    {
        var deviceInformation = await client.GetDeviceInformationAsync(cancellationToken);
        var systemState = await client.GetSystemStateAsync(cancellationToken);
        return (deviceInformation, systemState);
    }, cancellationToken);

    public async Task<IReadOnlyList<ECoSLocomotive>> ReadRosterAsync(string host, int port, CancellationToken cancellationToken) => await ReadOnlyAsync(host, port, client => client.GetLocomotivesAsync(false, cancellationToken), cancellationToken);

    /// <summary>
    /// Opens a temporary connection, runs one read, then disposes the dispatcher and afterwards the
    /// transport, whether or not the read fails.
    /// </summary>
    private async Task<T> ReadOnlyAsync<T>(string host, int port, Func<ECoSProtocolClient, Task<T>> read, CancellationToken ct)
    {
        var transport = new TcpECoSTransport(host, port, TimeSpan.FromMilliseconds(options.Value.ConnectTimeoutMs), clock);
        try
        {
            await transport.ConnectAsync(ct);
            var dispatcher = new ECoSCommandDispatcher(transport, new ECoSDispatcherOptions(TimeSpan.FromMilliseconds(options.Value.CommandTimeoutMs)), diagnostics, monitor, clock);
            try
            {
                dispatcher.Start();
                return await read(new ECoSProtocolClient(dispatcher, options.Value.FunctionDiscoveryMaximum));
            }
            finally
            {
                await dispatcher.DisposeAsync();
            }
        }
        finally
        {
            await transport.DisposeAsync();
        }
    }

    private void SetCurrent(ECoSSession session)
    {
        lock (gate) current = session;
        // Raised outside the lock, so handlers never run while gate is held.
        SessionChanged?.Invoke(session);
    }

    private ECoSSession? TakeCurrent()
    {
        ECoSSession? session;
        lock (gate)
        {
            session = current;
            current = null;
        }
        // Also raised when no session existed, for example after a failed connect.
        SessionChanged?.Invoke(null);
        return session;
    }
}
