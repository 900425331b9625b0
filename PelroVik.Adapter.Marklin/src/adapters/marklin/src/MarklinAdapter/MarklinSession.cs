/*
 * Runs one UDP session with a Märklin station. A background receive loop decodes each datagram,
 * and Dispatch routes it to a waiting request, to the ping list during discovery, and to the
 * active status-data or config-data assembler, then raises MessageReceived. A watch loop pings at
 * a fixed interval and turns the age of the last received frame into Degraded, Online or the end
 * of the session. State shared by the loops and the callers is guarded by gate.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using PelroVik.Protocol.MarklinCan;

namespace PelroVik.Adapter.Marklin;

/// <summary>One logical UDP session with a CS2/CS3: discovery, request/response matching, status-data and
/// config-data streams, system state and ping-driven health.</summary>
public sealed class MarklinSession : IAsyncDisposable
{
    /// <summary>
    /// Dispatch completes the first Pending whose request matches a response and removes it, so
    /// each answer completes at most one waiting request.
    /// </summary>
    private sealed record Pending(MarklinCanMessage Request, TaskCompletionSource<MarklinCanMessage> Completion);

    private readonly IMarklinCanNetworkTransport transport;
    private readonly MarklinOptions options;
    private readonly MarklinCanDiagnostics diagnostics;
    private readonly MarklinCanFrameMonitor monitor;
    private readonly TimeProvider clock;
    private readonly ILogger<MarklinSession> logger;
    private readonly CancellationTokenSource stopping;
    private readonly MarklinCanHashManager hashes;
    /// <summary>
    /// Guards pending, pingReplies, statusStream, configStream and lastAnswer, which both the
    /// receive loop and calling tasks touch.
    /// </summary>
    private readonly object gate = new();
    private readonly List<Pending> pending = [];
    /// <summary>
    /// Both ReadStatusDataAsync and ReadConfigDataAsync take this semaphore. Only one stream read
    /// runs at a time, so statusStream and configStream are never set together.
    /// </summary>
    private readonly SemaphoreSlim streams = new(1, 1);
    /// <summary>
    /// Asynchronous continuations keep code that awaits Faulted from running inline inside End on a
    /// loop's thread.
    /// </summary>
    private readonly TaskCompletionSource ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Non-null only during a discovery window, and Dispatch adds ping responses only while it is
    /// set.
    /// </summary>
    private List<MarklinPingMessage>? pingReplies;
    private (MarklinStatusDataAssembler Assembler, TaskCompletionSource<MarklinStatusDataResult> Completion)? statusStream;
    private (MarklinConfigDataAssembler Assembler, TaskCompletionSource<byte[]> Completion)? configStream;
    /// <summary>
    /// Starting as completed tasks lets DisposeAsync await both loops even when InitializeAsync
    /// never started them.
    /// </summary>
    private Task receiving = Task.CompletedTask;
    private Task watching = Task.CompletedTask;
    /// <summary>
    /// Refreshed by every decoded received frame and read by WatchAsync to measure silence.
    /// </summary>
    private DateTimeOffset lastAnswer;
    /// <summary>
    /// Set once a roster read succeeds, and passed to station detection.
    /// </summary>
    private bool configDataObserved;

    public MarklinSession(IMarklinCanNetworkTransport transport, MarklinOptions options, MarklinCanDiagnostics diagnostics,
        MarklinCanFrameMonitor monitor, TimeProvider clock, ILogger<MarklinSession> logger, CancellationToken cancellationToken)
    {
        this.transport = transport;
        this.options = options;
        this.diagnostics = diagnostics;
        this.monitor = monitor;
        this.clock = clock;
        this.logger = logger;
        // The current hash from this manager is stamped on every frame that SendAsync builds.
        hashes = new MarklinCanHashManager(options.CanUid);
        // The loops use this linked token, so they stop when the caller's token cancels or when
        // DisposeAsync cancels it.
        stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    }

    public event Action<MarklinCanMessage>? MessageReceived;
    public event Action<MarklinSessionHealth>? HealthChanged;
    public MarklinSessionHealth Health { get; private set; } = MarklinSessionHealth.Offline;
    public MarklinStationCapabilities StationCapabilities { get; private set; } = MarklinStationCapabilities.Offline;
    public IReadOnlyList<MarklinCanParticipant> Participants { get; private set; } = [];
    public IReadOnlyList<MarklinRosterLocomotive> Roster { get; private set; } = [];
    public MarklinSystemState SystemState { get; private set; } = MarklinSystemState.Unknown;
    public string LocalEndpoint => transport.IsOpen ? transport.LocalEndPoint.ToString() : "";
    public string RemoteEndpoint => transport.IsOpen ? transport.RemoteEndPoint.ToString() : "";
    /// <summary>Completes when the session has ended (socket failure or the station stopped answering).</summary>
    public Task Faulted => ended.Task;

    /// <summary>Opens the socket, discovers the participants, reads the roster and detects the station.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // The receive loop must start before discovery and the roster read, because ping replies
        // and stream frames reach them only through Dispatch. Capabilities are detected after the
        // roster read so that configDataObserved reflects it. The watch loop starts only once the
        // session is Online, and if discovery throws, InitializeAsync ends with that exception
        // before the watch loop starts.
        SetHealth(MarklinSessionHealth.Connecting);
        await transport.OpenAsync(cancellationToken);
        receiving = ReceiveAsync(stopping.Token);
        await RefreshParticipantsAsync(cancellationToken);
        await ReadRosterAsync(cancellationToken);
        StationCapabilities = MarklinStationDetector.Detect(Participants, configDataObserved, options.VariantHint);
        SetHealth(MarklinSessionHealth.Online);
        watching = WatchAsync(stopping.Token);
    }

    /// <summary>Pings the bus, collects the answers within the discovery window and reads each descriptor.</summary>
    public async Task RefreshParticipantsAsync(CancellationToken cancellationToken)
    {
        // A fresh list is published under gate for Dispatch to fill. The finally block unpublishes
        // it, so later ping replies are ignored even when the send or the delay fails.
        var replies = new List<MarklinPingMessage>();
        lock (gate) pingReplies = replies;
        try
        {
            await SendAsync(MarklinCanCommands.Ping(), cancellationToken);
            // The full DiscoveryWindowMs is always waited, however early the participants answer.
            await Task.Delay(TimeSpan.FromMilliseconds(options.DiscoveryWindowMs), clock, cancellationToken);
        }
        finally { lock (gate) pingReplies = null; }
        MarklinPingMessage[] answered;
        // Replies without a DeviceUid are dropped, and duplicates collapse to the first reply per
        // UID, so a participant that answers twice is listed once.
        lock (gate) answered = [.. replies.Where(value => value.DeviceUid is not null).DistinctBy(value => value.DeviceUid)];
        // An empty discovery counts as a timeout and fails the whole refresh, leaving Participants
        // unchanged.
        if (answered.Length == 0)
        {
            diagnostics.Timeout();
            throw new TimeoutException("No Märklin CAN participant answered the ping.");
        }
        var participants = new List<MarklinCanParticipant>();
        foreach (var ping in answered)
        {
            MarklinParticipantDescriptor? descriptor = null;
            // Descriptors are read one participant at a time from status-data index 0, each
            // bounded by RequestTimeoutMs. A timeout or protocol error leaves the descriptor null,
            // but the participant is still listed.
            try { descriptor = MarklinParticipantDescriptor.Parse((await ReadStatusDataAsync(ping.DeviceUid!.Value, 0, cancellationToken)).Content); }
            catch (Exception exception) when (exception is TimeoutException or MarklinCanProtocolException)
            {
                logger.LogDebug("Märklin participant {Uid:X8} gave no descriptor ({ErrorType})", ping.DeviceUid, exception.GetType().Name);
            }
            participants.Add(new MarklinCanParticipant(ping, descriptor));
        }
        // Capabilities are re-detected here only once the session is Online. During
        // initialization, InitializeAsync does the detection itself after the roster read.
        Participants = participants;
        if (Health == MarklinSessionHealth.Online)
            StationCapabilities = MarklinStationDetector.Detect(participants, configDataObserved, options.VariantHint);
    }

    /// <summary>Reads the station's locomotive list (CONFIG_DATA "loks"). Unless a complete roster is required,
    /// a failed read keeps the last known roster.</summary>
    public async Task<IReadOnlyList<MarklinRosterLocomotive>> ReadRosterAsync(CancellationToken cancellationToken, bool requireComplete = false)
    {
        try
        {
            var content = await ReadConfigDataAsync("loks", cancellationToken);
            // The "loks" stream bytes are decoded as UTF-8 text. configDataObserved and Roster
            // change only after parsing succeeds.
            var roster = MarklinRosterCodec.Parse(System.Text.Encoding.UTF8.GetString(content));
            configDataObserved = true;
            Roster = roster;
            return roster;
        }
        catch (Exception exception) when (!requireComplete && exception is TimeoutException or MarklinCanProtocolException)
        {
            // Reached only when requireComplete is false. The caller gets the previous roster,
            // which is empty if no read has succeeded yet.
            logger.LogInformation("Märklin roster not read ({ErrorType})", exception.GetType().Name);
            return Roster;
        }
    }

    /// <summary>
    /// These wrappers name the expected answer type, and an answer of another type makes
    /// RequestAsync throw MarklinCanProtocolException.
    /// </summary>
    public Task<MarklinMfxVerifyMessage> VerifyMfxAsync(uint mfxUid, ushort sid, CancellationToken cancellationToken)
        => RequestAsync<MarklinMfxVerifyMessage>(MarklinCanCommands.VerifyMfx(mfxUid, sid), cancellationToken: cancellationToken);

    public Task<MarklinLocomotiveSpeedMessage> GetSpeedAsync(uint locId, CancellationToken cancellationToken)
        => RequestAsync<MarklinLocomotiveSpeedMessage>(MarklinCanCommands.GetSpeed(locId), cancellationToken: cancellationToken);

    public Task<MarklinLocomotiveDirectionMessage> GetDirectionAsync(uint locId, CancellationToken cancellationToken)
        => RequestAsync<MarklinLocomotiveDirectionMessage>(MarklinCanCommands.GetDirection(locId), cancellationToken: cancellationToken);

    public Task<MarklinLocomotiveFunctionMessage> GetFunctionAsync(uint locId, int function, CancellationToken cancellationToken)
        => RequestAsync<MarklinLocomotiveFunctionMessage>(MarklinCanCommands.GetFunction(locId, function), cancellationToken: cancellationToken);

    /// <summary>Sends a command and waits for the station's answer (the same command with the response bit).</summary>
    public Task ExecuteAsync(MarklinCanMessage request, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        => ExchangeAsync(request, timeout, cancellationToken);

    /// <summary>Sends a request and returns the station's matching answer.</summary>
    public async Task<T> RequestAsync<T>(MarklinCanMessage request, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        where T : MarklinCanMessage
        => await ExchangeAsync(request, timeout, cancellationToken) as T
            ?? throw new MarklinCanProtocolException($"Märklin station answered {request.Command} with an unexpected payload.");

    private async Task<MarklinCanMessage> ExchangeAsync(MarklinCanMessage request, TimeSpan? timeout, CancellationToken cancellationToken)
    {
        // The entry is registered before the send, so an answer that arrives quickly still finds
        // it.
        var entry = new Pending(request, new TaskCompletionSource<MarklinCanMessage>(TaskCreationOptions.RunContinuationsAsynchronously));
        lock (gate) pending.Add(entry);
        try
        {
            await SendAsync(request, cancellationToken);
            // Without a timeout argument the wait uses RequestTimeoutMs, so a value of 500 waits
            // half a second for a matching answer. Cancellation surfaces as
            // OperationCanceledException and is not counted as a timeout.
            return await entry.Completion.Task.WaitAsync(timeout ?? TimeSpan.FromMilliseconds(options.RequestTimeoutMs), clock, cancellationToken);
        }
        catch (TimeoutException)
        {
            // Only timeouts are counted and rethrown with the command named. The finally removes
            // the entry, which does no harm when Dispatch has already removed it.
            diagnostics.Timeout();
            throw new TimeoutException($"Märklin station did not answer {request.Command}.");
        }
        finally { lock (gate) pending.Remove(entry); }
    }

    private async Task<MarklinStatusDataResult> ReadStatusDataAsync(uint deviceUid, byte index, CancellationToken cancellationToken)
    {
        // The semaphore is taken before the assembler is installed. The finally clears
        // statusStream before releasing the semaphore, so the next reader never meets a stale
        // assembler.
        await streams.WaitAsync(cancellationToken);
        var completion = new TaskCompletionSource<MarklinStatusDataResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate) statusStream = (new MarklinStatusDataAssembler(deviceUid, index), completion);
        try
        {
            await SendAsync(MarklinCanCommands.GetStatusData(deviceUid, index), cancellationToken);
            // Dispatch pushes status-data responses into the assembler. It completes this task
            // once Push returns a result, or faults it on a protocol error.
            return await completion.Task.WaitAsync(TimeSpan.FromMilliseconds(options.RequestTimeoutMs), clock, cancellationToken);
        }
        catch (TimeoutException)
        {
            diagnostics.Timeout();
            throw new TimeoutException($"Märklin participant {deviceUid:X8} sent no status data.");
        }
        finally
        {
            lock (gate) statusStream = null;
            streams.Release();
        }
    }

    private async Task<byte[]> ReadConfigDataAsync(string name, CancellationToken cancellationToken)
    {
        await streams.WaitAsync(cancellationToken);
        var completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate) configStream = (new MarklinConfigDataAssembler(), completion);
        try
        {
            // The request may consist of several messages, which are all sent in order before the
            // wait begins.
            foreach (var part in MarklinCanCommands.RequestConfigData(name))
                await SendAsync(part, cancellationToken);
            // The whole stream must arrive within ConfigStreamTimeoutMs, and ConfigStream is
            // counted only after it does.
            var content = await completion.Task.WaitAsync(TimeSpan.FromMilliseconds(options.ConfigStreamTimeoutMs), clock, cancellationToken);
            diagnostics.ConfigStream();
            return content;
        }
        catch (TimeoutException)
        {
            diagnostics.Timeout();
            throw new TimeoutException($"Märklin station sent no config data \"{name}\".");
        }
        finally
        {
            lock (gate) configStream = null;
            streams.Release();
        }
    }

    private async Task SendAsync(MarklinCanMessage message, CancellationToken cancellationToken)
    {
        // The hash is read at send time, so whatever the hash manager holds now goes into this
        // frame.
        var frame = message.ToFrame(hash: hashes.Current);
        await transport.SendAsync(frame.EncodeNetworkDatagram(), cancellationToken);
        diagnostics.Transmitted();
        // The monitor records the frame only after the transport has accepted it.
        Record(MarklinCanFrameDirection.Transmit, frame, message.GetType().Name);
    }

    /// <summary>
    /// Reads until cancelled or until the transport throws. A datagram that fails frame decoding
    /// counts only as Invalid. One that decodes as a frame counts as Received, and also as Invalid
    /// if message decoding then fails. Any exception other than cancellation ends the session
    /// through End.
    /// </summary>
    private async Task ReceiveAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var datagram = await transport.ReceiveAsync(cancellationToken);
                MarklinCanFrame frame;
                try { frame = MarklinCanFrame.DecodeNetworkDatagram(datagram.Data.Span); }
                catch (MarklinCanProtocolException) { diagnostics.Invalid(); continue; }
                diagnostics.Received();
                MarklinCanMessage message;
                try { message = MarklinCanMessageRegistry.Decode(frame); }
                catch (MarklinCanProtocolException) { diagnostics.Invalid(); continue; }
                Record(MarklinCanFrameDirection.Receive, frame, message.GetType().Name);
                Dispatch(frame, message);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            End(exception);
        }
    }

    private void Dispatch(MarklinCanFrame frame, MarklinCanMessage message)
    {
        // Any decoded frame counts as a sign of life and lifts Degraded back to Online. Connecting
        // and Offline are changed only by the other methods.
        lock (gate) lastAnswer = clock.GetUtcNow();
        if (Health == MarklinSessionHealth.Degraded) SetHealth(MarklinSessionHealth.Online);
        // Only frames without the response bit are passed to Observe, and a true result is counted
        // as a collision.
        if (!frame.Response && hashes.Observe(frame.Hash)) diagnostics.Collision();
        switch (message)
        {
            case UnknownMarklinCanMessage: diagnostics.Unknown(); break;
            case MarklinS88EventMessage: diagnostics.S88(); break;
            // Overload is reported as ShortCircuit, and other system subcommands leave SystemState
            // as it was.
            case MarklinSystemMessage { Subcommand: MarklinSystemSubcommand.Stop }: SystemState = MarklinSystemState.Stop; break;
            case MarklinSystemMessage { Subcommand: MarklinSystemSubcommand.Go }: SystemState = MarklinSystemState.Go; break;
            case MarklinSystemMessage { Subcommand: MarklinSystemSubcommand.Halt }: SystemState = MarklinSystemState.Halt; break;
            case MarklinSystemMessage { Subcommand: MarklinSystemSubcommand.Overload }: SystemState = MarklinSystemState.ShortCircuit; break;
        }
        lock (gate)
        {
            if (message is MarklinPingMessage { Response: true } ping) pingReplies?.Add(ping);
            // Status-data frames are fed only when they carry the response bit. Config-data stream
            // frames are fed whatever the bit.
            if (message is MarklinStatusDataMessage { Response: true } status && statusStream is { } statusValue)
                Feed(() => statusValue.Assembler.Push(status), statusValue.Completion);
            if (message is MarklinConfigDataStreamMessage stream && configStream is { } configValue)
                Feed(() => configValue.Assembler.Push(stream), configValue.Completion);
            // Only response frames complete requests, and the search follows insertion order. Two
            // requests that match the same kind of answer are therefore completed one per answer.
            if (message.Response && pending.FirstOrDefault(value => MarklinCanCommands.ResponseMatches(value.Request, message)) is { } match)
            {
                pending.Remove(match);
                match.Completion.TrySetResult(message);
            }
        }
        // Raised outside the lock, after internal routing, for every decoded message including
        // unknown ones.
        MessageReceived?.Invoke(message);
    }

    private static void Feed<T>(Func<T?> push, TaskCompletionSource<T> completion) where T : class
    {
        // Push returns null while the stream is incomplete. A protocol error faults the
        // completion, so the reader fails at once instead of timing out.
        try { if (push() is { } result) completion.TrySetResult(result); }
        catch (MarklinCanProtocolException exception) { completion.TrySetException(exception); }
    }

    private async Task WatchAsync(CancellationToken cancellationToken)
    {
        // Resetting lastAnswer here makes the silence count start when watching starts.
        lock (gate) lastAnswer = clock.GetUtcNow();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(options.PingIntervalSeconds), clock);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                // The age is measured right after the send, so it reflects frames received up to
                // that moment. With DegradedAfterSeconds 5 and OfflineAfterSeconds 10, an age of 6
                // seconds gives Degraded and an age of 11 seconds ends the session. Socket, I/O
                // and disposal errors also end it.
                await SendAsync(MarklinCanCommands.Ping(), cancellationToken);
                TimeSpan age;
                lock (gate) age = clock.GetUtcNow() - lastAnswer;
                if (age > TimeSpan.FromSeconds(options.OfflineAfterSeconds))
                {
                    End(new TimeoutException("Märklin station stopped answering."));
                    return;
                }
                SetHealth(age > TimeSpan.FromSeconds(options.DegradedAfterSeconds) ? MarklinSessionHealth.Degraded : MarklinSessionHealth.Online);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception) when (exception is SocketException or IOException or ObjectDisposedException) { End(exception); }
    }

    private void End(Exception cause)
    {
        // Logged only when the session is not being stopped, so failures caused by DisposeAsync
        // stay quiet. TrySetResult makes repeated calls harmless.
        if (!stopping.IsCancellationRequested)
            logger.LogWarning("Märklin session ended ({ErrorType}: {Message})", cause.GetType().Name, cause.Message);
        SetHealth(MarklinSessionHealth.Offline);
        ended.TrySetResult();
    }

    private void SetHealth(MarklinSessionHealth value)
    {
        // HealthChanged fires only on a real change, synchronously on the calling thread, which
        // may be one of the loops.
        if (Health == value) return;
        Health = value;
        HealthChanged?.Invoke(value);
    }

    /// <summary>
    /// Each entry stores the datagram re-encoded as hex, together with the decoded message type
    /// name.
    /// </summary>
    private void Record(MarklinCanFrameDirection direction, MarklinCanFrame frame, string decodedType)
        => monitor.Add(new MarklinCanMonitorEntry(clock.GetUtcNow(), direction, frame.RawCanId, frame.Priority, frame.Command,
            frame.Response, frame.Hash, frame.Dlc, decodedType, Convert.ToHexString(frame.EncodeNetworkDatagram()), true));

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes the loops treat the exceptions that follow as a stop. The
        // transport is disposed before both loops are awaited, and only after that is the session
        // set Offline and Faulted completed.
        await stopping.CancelAsync();
        await transport.DisposeAsync();
        await Task.WhenAll(receiving, watching);
        SetHealth(MarklinSessionHealth.Offline);
        ended.TrySetResult();
        stopping.Dispose();
    }
}
