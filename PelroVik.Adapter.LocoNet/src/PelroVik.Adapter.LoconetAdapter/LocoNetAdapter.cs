/*
 * Queues outgoing LocoNet frames, sends them one at a time over a byte transport, and matches
 * incoming frames back to the frame being sent. Callers enqueue work into one of four priority
 * queues, where a coalesce key lets a newer request replace an older pending one. RunSessionAsync
 * runs a receive loop and a send loop together until either ends. The send loop writes the frame,
 * waits for the bus to echo it and, if asked, for a long acknowledgement, retrying up to
 * RetryCount extra times. The queues, the coalesce map, the pending count and the in-flight slot
 * are shared between loops and callers under one lock. With the serial transport, ConnectAsync
 * must succeed before a session starts, or reads and writes throw IOException.
 */
using Microsoft.Extensions.Options;
using PelroVik.Contracts;
using PelroVik.Protocol.LocoNet;
using System.IO.Ports;
using System.Runtime.CompilerServices;

namespace PelroVik.Adapter.LocoNet;

/// <summary>
/// Attempts is 0 when the outcome was decided before any write, such as Superseded, Rejected or
/// cancelled while queued. LackCode is set only when a long acknowledgement arrived.
/// </summary>
public sealed record LocoNetSendResult(LocoNetSendStatus Status, int Attempts, byte? LackCode = null)
{
    /// <summary>
    /// Gets a value indicating whether this operation completed successfully.
    /// </summary>
    public bool Success => Status == LocoNetSendStatus.Sent;
}
public sealed class LocoNetSendScheduler
{
    private readonly ILocoNetTransport transport;
    private readonly LocoNetOptions options;
    private readonly LocoNetDiagnostics diagnostics;
    /// <summary>
    /// Counts pending work across all queues, guarded by gate. It drops when work is superseded,
    /// evicted or dequeued, so entries already completed but still sitting in a queue are not
    /// counted.
    /// </summary>
    private int queued;
    /// <summary>
    /// The attempt now waiting for its echo or acknowledgement. Dispatch reads it under gate to
    /// route matching frames.
    /// </summary>
    private InFlight? inFlight;

    /// <summary>
    /// Occurs when a validated LocoNet frame is received.
    /// </summary>
    public event Action<ILocoNetMessage>? MessageReceived;

    /// <summary>
    /// Occurs when the adapter connection state changes.
    /// </summary>
    public event Action<bool>? SessionChanged;

    /// <summary>
    /// Gets a value indicating whether this component is connected.
    /// </summary>
    public bool IsConnected { get; private set; }
    public LocoNetSendScheduler(ILocoNetTransport transport, IOptions<LocoNetOptions> settings, LocoNetDiagnostics diagnostics)
    {
        this.transport = transport;
        options = settings.Value;
        this.diagnostics = diagnostics;
    }
    public Task<LocoNetSendResult> EnqueueAsync(LocoNetFrame frame, LocoNetSendPriority priority = LocoNetSendPriority.Normal, bool requiresLack = false,
        string? coalesceKey = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // A coalesce key is kept only for Coalescable priority and ignored for every other
        // priority.
        Work work = new(frame, priority, requiresLack, priority == LocoNetSendPriority.Coalescable ? coalesceKey : null, cancellationToken);
        lock (gate)
        {
            // The replaced request completes as Superseded but stays in its queue. DequeueAsync
            // later skips it because its task is already complete.
            if (work.CoalesceKey is not null && coalesced.Remove(work.CoalesceKey, out Work? old))
            {
                old.Completion.TrySetResult(new(LocoNetSendStatus.Superseded, 0)); queued--;
            }
            // When the queue is full, a Normal request evicts one coalescable request, the first
            // the dictionary enumerates, to make room.
            if (queued >= options.QueueCapacity && priority == LocoNetSendPriority.Normal)
            {
                Work? lowest = coalesced.Values.FirstOrDefault();
                if (lowest is not null) { coalesced.Remove(lowest.CoalesceKey!); lowest.Completion.TrySetResult(new(LocoNetSendStatus.Superseded, 0)); queued--; }
            }
            // Still full, so the request is rejected at once. Example: capacity 2 with two Normal
            // requests pending and none coalescable gives a third Normal request Rejected with 0
            // attempts.
            if (queued >= options.QueueCapacity)
            {
                work.Completion.TrySetResult(new(LocoNetSendStatus.Rejected, 0)); return work.Completion.Task;
            }
            queues[(int)priority].Enqueue(work); if (work.CoalesceKey is not null) coalesced[work.CoalesceKey] = work; queued++;
            // One release per accepted request. Superseded entries leave extra releases, so
            // DequeueAsync may wake and find nothing live.
            _ = ready.Release();
        }
        return work.Completion.Task;
    }
    private readonly LocoNetMessageRegistry registry = new();
    private readonly LocoNetFrameParser parser = new(4096);
    private readonly object gate = new();
    /// <summary>
    /// Indexed by the priority's integer value. DequeueAsync drains them in array order, so a lower
    /// index is always served first.
    /// </summary>
    private readonly Queue<Work>[] queues = [new(), new(), new(), new()];
    private readonly Dictionary<string, Work> coalesced = [];
    private readonly SemaphoreSlim ready = new(0);
    public async Task RunSessionAsync(CancellationToken cancellationToken)
    {
        IsConnected = true; SessionChanged?.Invoke(true);
        try
        {
            // Resetting drops partial bytes left from an earlier session. The linked source lets
            // the end of either loop stop the other.
            parser.Reset(); using CancellationTokenSource session = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Task receive = ReceiveAsync(session.Token), send = SendAsync(session.Token);
            Task completed = await Task.WhenAny(receive, send); await session.CancelAsync();
            // Cancellation exceptions are swallowed only because this method cancelled the session
            // itself.
            try { await Task.WhenAll(receive, send); } catch (OperationCanceledException) when (session.IsCancellationRequested) { }
            // Rethrows the error of whichever loop ended first by faulting. A cancelled run
            // returns normally.
            if (completed.IsFaulted) await completed;
        }
        finally { IsConnected = false; SessionChanged?.Invoke(false); }
    }
    private async Task ReceiveAsync(CancellationToken cancellationToken)
    {
        await foreach (ReadOnlyMemory<byte> chunk in transport.ReadAllAsync(cancellationToken))
        {
            LocoNetParseBatch batch = parser.Feed(chunk.Span);
            diagnostics.ChecksumErrors(batch.ChecksumErrors);
            foreach (LocoNetFrame frame in batch.Frames) Dispatch(frame);
        }
    }
    private void Dispatch(LocoNetFrame frame)
    {
        ILocoNetMessage message;
        // Frames the registry cannot decode are dropped without any diagnostics.
        try { message = registry.Decode(frame); } catch (ArgumentException) { return; }
        // The in-flight slot is read under the lock, and the comparison works on that snapshot.
        InFlight? currentEchoCandidate; lock (gate) currentEchoCandidate = inFlight;
        // A frame byte-equal to the one being sent counts as its echo. It is logged as Echo and
        // not raised through MessageReceived.
        if (currentEchoCandidate is not null && frame.Equals(currentEchoCandidate.Work.Frame))
        {
            diagnostics.Monitor.Add(DateTimeOffset.UtcNow, LocoNetFrameDirection.Echo, message);
            currentEchoCandidate.Echo.TrySetResult(true);
            return;
        }
        else if (currentEchoCandidate is not null && message is LongAcknowledgementMessage lack &&
            lack.RespondingOpcode == currentEchoCandidate.Work.Frame.Opcode)
        { currentEchoCandidate.Lack.TrySetResult(lack); }
        diagnostics.Received(message);
        diagnostics.Monitor.Add(DateTimeOffset.UtcNow, LocoNetFrameDirection.Receive, message);
        MessageReceived?.Invoke(message);
    }
    private async Task SendAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            Work? work = await DequeueAsync(cancellationToken);
            if (work is null) continue;
            // Work cancelled by its caller while it waited in the queue completes as Cancelled
            // without being written.
            if (work.CancellationToken.IsCancellationRequested) { work.Completion.TrySetResult(new(LocoNetSendStatus.Cancelled, 0)); continue; }
            LocoNetSendResult result = await SendOneAsync(work, cancellationToken);
            work.Completion.TrySetResult(result);
        }
    }
    private async Task<Work?> DequeueAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            // Waits for a release, then scans the queues. If every entry it finds is already
            // completed, it loops and waits again.
            await ready.WaitAsync(cancellationToken);
            lock (gate)
            {
                foreach (Queue<Work> queue in queues)
                    while (queue.TryDequeue(out Work? work))
                    {
                        if (work.Completion.Task.IsCompleted) continue;
                        // The coalesce entry is removed only if it still points at this work, so a
                        // newer request under the same key stays mapped.
                        queued--; if (work.CoalesceKey is string key && coalesced.GetValueOrDefault(key) == work) coalesced.Remove(key); return work;
                    }
            }
        }
    }
    /// <summary>
    /// Makes up to RetryCount + 1 attempts. Example: with RetryCount 2, echo timeouts on attempts 1
    /// and 2 trigger rewrites, and a third timeout returns EchoTimeout with Attempts 3.
    /// </summary>
    private async Task<LocoNetSendResult> SendOneAsync(Work work, CancellationToken sessionToken)
    {
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(sessionToken, work.CancellationToken);
        for (int attempt = 1; attempt <= options.RetryCount + 1; attempt++)
        {
            // Each attempt gets new completion sources, so results completed during an earlier
            // attempt are not reused.
            InFlight current = new(work);
            lock (gate) inFlight = current;
            try
            {
                await transport.WriteAsync(work.Frame.Bytes, linked.Token);
                diagnostics.Transmitted();
                diagnostics.Monitor.Add(DateTimeOffset.UtcNow, LocoNetFrameDirection.Transmit, registry.Decode(work.Frame));
                // WaitAsync throws TimeoutException when the echo does not arrive within
                // EchoTimeoutMs.
                try { _ = await current.Echo.Task.WaitAsync(TimeSpan.FromMilliseconds(options.EchoTimeoutMs), linked.Token); }
                catch (TimeoutException) { diagnostics.EchoTimeout(); if (attempt <= options.RetryCount) continue; return new(LocoNetSendStatus.EchoTimeout, attempt); }
                if (!work.RequiresLack) return new(LocoNetSendStatus.Sent, attempt);
                try
                {
                    LongAcknowledgementMessage ack = await current.Lack.Task.WaitAsync(TimeSpan.FromMilliseconds(options.LackTimeoutMs), linked.Token);
                    if (ack.Accepted) return new(LocoNetSendStatus.Sent, attempt, ack.Code);
                    diagnostics.LackError();
                    // On earlier attempts a refused acknowledgement falls out of the try and the
                    // loop writes the frame again.
                    if (attempt > options.RetryCount) return new(LocoNetSendStatus.LackRejected, attempt, ack.Code);
                }
                catch (TimeoutException) { diagnostics.LackError(); if (attempt > options.RetryCount) return new(LocoNetSendStatus.LackRejected, attempt); }
            }
            catch (OperationCanceledException) when (work.CancellationToken.IsCancellationRequested) { return new(LocoNetSendStatus.Cancelled, attempt); }
            catch (OperationCanceledException) when (sessionToken.IsCancellationRequested) { return new(LocoNetSendStatus.Disconnected, attempt); }
            catch (IOException) { return new(LocoNetSendStatus.Disconnected, attempt); }
            finally { lock (gate) if (ReferenceEquals(inFlight, current)) inFlight = null; }
        }
        return new(LocoNetSendStatus.Disconnected, options.RetryCount + 1);
    }
    private sealed class Work(LocoNetFrame frame, LocoNetSendPriority priority, bool lack, string? key, CancellationToken cancellationToken)
    {
        public readonly LocoNetFrame Frame = frame; public readonly LocoNetSendPriority Priority = priority; public readonly bool RequiresLack = lack;
        public readonly string? CoalesceKey = key; public readonly CancellationToken CancellationToken = cancellationToken;
        /// <summary>
        /// Continuations run asynchronously, so completing this source inside the lock does not run
        /// the awaiting code while the lock is held.
        /// </summary>
        public readonly TaskCompletionSource<LocoNetSendResult> Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    private sealed class InFlight(Work work)
    {
        public readonly Work Work = work;
        public readonly TaskCompletionSource<bool> Echo = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<LongAcknowledgementMessage> Lack = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
/// <summary>
/// Connects to a serial port built from the options and exposes its stream as writes and a stream
/// of read chunks.
/// </summary>
public sealed class SerialLocoNetTransport(IOptions<LocoNetOptions> options) : ILocoNetTransport, IAsyncDisposable
{
    private IOptions<LocoNetOptions> options = options;
    private readonly object gate = new();
    private SerialPort? port;
    /// <summary>
    /// Gets a value indicating whether this component is connected.
    /// </summary>
    public bool IsConnected { get { lock (gate) return port?.IsOpen == true; } }

    /// <summary>
    /// Gets the current transport endpoint.
    /// </summary>
    public string Endpoint => options.Value.SerialPort;
    /// <summary>
    /// Connects the serial LocoNet transport to the configured port.
    /// </summary>
    public ValueTask ConnectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            // An open port makes the call a no-op. Otherwise any stale port is disposed and a new
            // one is built from the current options value.
            if (port?.IsOpen == true) return ValueTask.CompletedTask; port?.Dispose(); LocoNetOptions current = options.Value;
            SerialPort created = new(current.SerialPort, current.BaudRate, current.Parity, current.DataBits, current.StopBits)
            {
                Handshake = current.Handshake, ReadTimeout = Timeout.Infinite, WriteTimeout = current.EchoTimeoutMs,
                DtrEnable = false, RtsEnable = current.Handshake is Handshake.RequestToSend or Handshake.RequestToSendXOnXOff
            }; created.Open(); port = created;
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Closes the current serial port connection.
    /// </summary>
    public async ValueTask DisconnectAsync(CancellationToken cancellationToken)
    {
        // The port is swapped out under the lock, so concurrent callers close it at most once.
        // Closing happens outside the lock.
        SerialPort? current; lock (gate) { current = port; port = null; }
        if (current is null) return;
        try { if (current.IsOpen) current.Close(); } finally { current.Dispose(); }
        await ValueTask.CompletedTask;
    }

    /// <summary>
    /// Writes bytes to the LocoNet transport.
    /// </summary>
    public async ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
    {
        SerialPort current;
        lock (gate)
        {
            if (port is not { IsOpen: true } c) throw new IOException("Serial port is not connected.");
            current = c;
        }
        // The flush pushes buffered bytes out before the caller starts its echo wait.
        await current.BaseStream.WriteAsync(bytes, cancellationToken); await current.BaseStream.FlushAsync(cancellationToken);
    }
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        SerialPort current;
        lock (gate)
        {
            if (port is not { IsOpen: true } c) throw new IOException("Serial port is not connected.");
            current = c;
        }
        // One buffer is reused for every read, so each yielded chunk is copied to stop the next
        // read from overwriting it.
        byte[] buffer = new byte[512];
        while (!cancellationToken.IsCancellationRequested)
        {
            int read = await current.BaseStream.ReadAsync(buffer, cancellationToken);
            // A zero-byte read is treated as the device closing. The exception faults the receive
            // loop and ends the session.
            if (read == 0) throw new EndOfStreamException("Serial device closed the stream.");
            yield return buffer.AsMemory(0, read).ToArray();
        }
    }
    /// <summary>
    /// Disposing just disconnects without a cancellation token.
    /// </summary>
    public async ValueTask DisposeAsync() => await DisconnectAsync(CancellationToken.None);
}
