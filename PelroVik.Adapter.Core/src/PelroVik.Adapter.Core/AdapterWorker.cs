/*
 * Keeps an adapter connected to a server over a bidirectional gRPC stream and reconnects with
 * randomized backoff until the host stops. Each connection registers, waits for the server to
 * accept, and sends capabilities. It then gives every handler that is present a callback that
 * queues outgoing messages in a bounded channel. Three loops run together: a heartbeat producer, a
 * single drain of the queue onto the request stream, and a reader that passes server commands to
 * the handlers. When any loop ends, teardown detaches the handlers, completes the queue and
 * cancels the connection token before awaiting the remaining loops.
 */
using Grpc.Core;
using Grpc.Net.Client;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http;
using System.Threading.Channels;

using static PelroVik.Contracts.Adapter.V1.AdapterConnection;

namespace PelroVik.Adapter.Core;

/// <summary>
/// Every handler and the capability provider are optional and default to null; each one is used
/// only when it was supplied.
/// </summary>
public sealed class AdapterWorker(
    IOptions<AdapterOptions> options,
    AdapterIdentity identity,
    TimeProvider timeProvider,
    ILogger<AdapterWorker> logger,
    IAdapterCommandHandler? commands = null,
    IAdapterAccessoryCommandHandler? accessories = null,
    IAdapterSystemCommandHandler? system = null,
    IAdapterOperationHandler? operations = null,
    IAdapterCapabilitiesProvider? capabilityProvider = null) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var settings = options.Value;
        // Counts consecutive failed connections for the backoff. The callback passed to
        // RunConnectionAsync resets it only after the server accepts registration, so connections
        // that never register keep lengthening the delay.
        var attempt = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                logger.LogInformation("Adapter {AdapterId} connecting to server", settings.AdapterId);
                await RunConnectionAsync(settings, () => attempt = 0, stoppingToken);
                // Reached when RunConnectionAsync returns without throwing: the server gave no
                // first reply, rejected registration, or a loop ended normally. All of these lead
                // to a reconnect.
                logger.LogWarning("Server closed adapter stream");
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (RpcException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is RpcException or HttpRequestException or IOException or TimeoutException)
            {
                // Only these transport errors are logged and retried. Any other exception escapes
                // ExecuteAsync and ends the worker.
                logger.LogWarning("Adapter connection lost ({ErrorType})", ex.GetType().Name);
            }
            if (stoppingToken.IsCancellationRequested) break;
            var delay = ReconnectBackoff.Calculate(attempt, settings.ReconnectMinimum, settings.ReconnectMaximum, Random.Shared.NextDouble());
            // A clean close also advances the counter. The cap of 30 keeps the value passed to the
            // backoff bounded.
            attempt = Math.Min(attempt + 1, 30);
            logger.LogInformation("Adapter reconnect in {DelayMs} ms", delay.TotalMilliseconds);
            try { await Task.Delay(delay, timeProvider, stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
        }
        logger.LogInformation("Adapter {AdapterId} stopped", settings.AdapterId);
    }

    private async Task RunConnectionAsync(AdapterOptions settings, Action registered, CancellationToken cancellationToken)
    {
        // Keep-alive timings are floored at one second. For example, a 500 ms heartbeat interval
        // gives a 1 s ping delay, while a 5 s interval is used unchanged.
        using var handler = new SocketsHttpHandler
        {
            ConnectTimeout = settings.RegistrationTimeout,
            KeepAlivePingDelay = settings.HeartbeatInterval < TimeSpan.FromSeconds(1)
                ? TimeSpan.FromSeconds(1) : settings.HeartbeatInterval,
            KeepAlivePingTimeout = settings.RegistrationTimeout < TimeSpan.FromSeconds(1)
                ? TimeSpan.FromSeconds(1) : settings.RegistrationTimeout,
            EnableMultipleHttp2Connections = true
        };
        using var channel = GrpcChannel.ForAddress(settings.ServerGrpcUrl, new() { HttpHandler = handler });
        // A linked source lets teardown cancel only this connection's call and loops while the
        // host token keeps the worker alive.
        using var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var call = new AdapterConnectionClient(channel).Connect(cancellationToken: connectionCts.Token);
        // With a capacity of 4096 and DropOldest, TryWrite from the callbacks never waits; when
        // the queue is full, the oldest queued message is discarded. Only WriteMessagesAsync reads
        // the queue, while heartbeats, capability changes and handlers can all write to it.
        var outgoing = Channel.CreateBounded<AdapterMessage>(new BoundedChannelOptions(4096)
        {
            SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.DropOldest
        });
        Action<AdapterCapabilities> writeCapabilities = value =>
        {
            outgoing.Writer.TryWrite(CapabilityMessage(value));
        };
        Action<AdapterMessage> writeAccessoryOutgoing = message => { outgoing.Writer.TryWrite(message); };
        Action<AdapterMessage> writeLocomotiveOutgoing = message => { outgoing.Writer.TryWrite(message); };
        Action<AdapterMessage> writeDigitalSystemOutgoing = message => { outgoing.Writer.TryWrite(message); };
        Action<AdapterMessage> writeOperationOutgoing = message => { outgoing.Writer.TryWrite(message); };
        // Registration is written straight to the request stream before the drain loop starts, so
        // it is always the first message the server sees.
        await call.RequestStream.WriteAsync(new()
        {
            ProtocolVersion = 1,
            Register = new()
            {
                AdapterId = settings.AdapterId.ToString(),
                AdapterType = identity.AdapterType,
                AdapterVersion = identity.AdapterVersion,
                ProtocolVersion = 1,
                Hostname = Environment.MachineName,
                DisplayName = settings.DisplayName,
                Connection = identity.Connection?.Clone()
            }
        }, connectionCts.Token);
        // Waits at most RegistrationTimeout for the first server message. If the stream ends
        // first, the method returns without logging. If the timeout elapses, WaitAsync throws
        // TimeoutException, which ExecuteAsync treats as a lost connection.
        if (!await call.ResponseStream.MoveNext(connectionCts.Token).WaitAsync(settings.RegistrationTimeout, timeProvider, connectionCts.Token))
        {
            return;
        }
        if (call.ResponseStream.Current.ProtocolVersion != 1 ||
            call.ResponseStream.Current.PayloadCase != ServerMessage.PayloadOneofCase.RegistrationAccepted)
        {
            logger.LogWarning("Adapter registration rejected by server");
            return;
        }
        // Registration is complete, so this resets the backoff counter in ExecuteAsync.
        registered();
        logger.LogInformation("Adapter {AdapterId} registration accepted", settings.AdapterId);
        var capabilities = capabilityProvider?.Current ?? identity.Capabilities;
        // The initial capabilities also go directly to the stream while no other writer is active.
        // The Changed subscription that follows sends later updates through the queue instead.
        await call.RequestStream.WriteAsync(CapabilityMessage(capabilities), connectionCts.Token);
        if (capabilityProvider is not null) capabilityProvider.Changed += writeCapabilities;
        commands?.Connected(writeLocomotiveOutgoing);
        accessories?.Connected(writeAccessoryOutgoing);
        system?.Connected(writeDigitalSystemOutgoing);
        operations?.Connected(writeOperationOutgoing);
        var heartbeat = SendHeartbeatsAsync(outgoing.Writer, settings.HeartbeatInterval, connectionCts.Token);
        var send = WriteMessagesAsync(call.RequestStream, outgoing.Reader, connectionCts.Token);
        var read = ReadResponsesAsync(call.ResponseStream, connectionCts.Token);
        // The first loop to finish ends the connection. Awaiting it rethrows its exception, if
        // any, so ExecuteAsync can classify the failure.
        try { var completed = await Task.WhenAny(send, read, heartbeat); await completed; }
        finally
        {
            // Handlers are detached before the queue is completed, so after teardown their
            // callbacks can only fail TryWrite.
            if (capabilityProvider is not null) capabilityProvider.Changed -= writeCapabilities;
            commands?.Disconnected();
            accessories?.Disconnected();
            system?.Disconnected();
            operations?.Disconnected();
            outgoing.Writer.TryComplete();
            await connectionCts.CancelAsync();
            // The other loops are expected to fail with cancellation here, and those exceptions
            // are swallowed. Any other fault still propagates.
            try { await Task.WhenAll(send, read, heartbeat); }
            catch (OperationCanceledException) when (connectionCts.IsCancellationRequested) { }
            catch (RpcException) when (connectionCts.IsCancellationRequested) { }
        }
    }

    /// <summary>
    /// Copies every capability field into a protocol-version-1 wire message. It is used both for
    /// the initial send and for each Changed event.
    /// </summary>
    private static AdapterMessage CapabilityMessage(AdapterCapabilities capabilities) => new()
    {
        ProtocolVersion = 1, Capabilities = new()
        {
            LocomotiveControl = capabilities.LocomotiveControl,
            AccessoryControl = capabilities.AccessoryControl,
            Feedback = capabilities.Feedback,
            TrackPower = capabilities.TrackPower,
            ControlProtocolVersion = capabilities.ControlProtocolVersion,
            AccessoryProtocolVersion = capabilities.AccessoryProtocolVersion,
            SystemProtocolVersion = capabilities.SystemProtocolVersion,
            RollingStockImport = capabilities.RollingStockImport,
            DiagnosticsProtocolVersion = capabilities.DiagnosticsProtocolVersion,
            EmergencyStop = capabilities.EmergencyStop,
            Programming = capabilities.Programming,
            RailCom = capabilities.RailCom,
            LocoNetGateway = capabilities.LocoNetGateway,
            CanFeedback = capabilities.CanFeedback
        }
    };

    private async Task SendHeartbeatsAsync(ChannelWriter<AdapterMessage> stream, TimeSpan interval, CancellationToken cancellationToken)
    {
        // The timer uses the injected TimeProvider. The first heartbeat is queued immediately,
        // then one more on each tick until the token is cancelled.
        using var timer = new PeriodicTimer(interval, timeProvider);
        do
        {
            await stream.WriteAsync(new() { ProtocolVersion = 1, Heartbeat = new() }, cancellationToken);
        }
        while (await timer.WaitForNextTickAsync(cancellationToken));
    }
    private static async Task WriteMessagesAsync(
        IClientStreamWriter<AdapterMessage> stream, ChannelReader<AdapterMessage> messages, CancellationToken ct)
    {
        // This loop is the only writer to the request stream after registration. It stops when the
        // queue is completed and empty, or when the token is cancelled.
        await foreach (var message in messages.ReadAllAsync(ct)) await stream.WriteAsync(message, ct);
    }

    private async Task ReadResponsesAsync(IAsyncStreamReader<ServerMessage> stream, CancellationToken cancellationToken)
    {
        await foreach (var message in stream.ReadAllAsync(cancellationToken))
        {
            // A foreign protocol version or a rejection ends the read loop, and that in turn ends
            // the whole connection through WhenAny.
            if (message.ProtocolVersion != 1 || message.PayloadCase == ServerMessage.PayloadOneofCase.RegistrationRejected) return;
            // Each command is passed to its handler only if that handler exists; otherwise the
            // command is ignored.
            if (message.LocomotiveCommand is { } command) commands?.Handle(command);
            if (message.AccessoryCommand is { } accessoryCommand) accessories?.Handle(accessoryCommand);
            if (message.DigitalSystemCommand is { } systemCommand) system?.Handle(systemCommand);
            if (message.AdapterOperationRequest is { } operation) operations?.Handle(operation);
        }
    }
}
