/*
 * Manages one session with a Z21 command station over an IZ21Transport. InitializeAsync opens the
 * transport, starts a receive loop, and runs a handshake that reads identity data, sets the
 * broadcast flags and fetches the system state; after that a health loop runs beside the receive
 * loop. Each request registers a waiter under a lock before sending, and the receive loop decodes
 * every datagram, updates the cached state and diagnostics, and completes each waiter whose
 * predicate matches. Health comes from the time since the last decoded reply. Prolonged silence,
 * transport errors or a failed flag recovery complete Faulted with an exception, and DisposeAsync
 * logs off, stops both loops and cancels pending waiters.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using PelroVik.Protocol.Z21;

namespace PelroVik.Adapter.Z21;

public sealed class Z21Session : IAsyncDisposable
{
    private readonly IZ21Transport transport;
    private readonly Z21Options options;
    private readonly Z21Diagnostics diagnostics;
    private readonly Z21ProtocolMonitor monitor;
    private readonly TimeProvider clock;
    private readonly ILogger logger;
    /// <summary>
    /// Guards the waiters list, which request callers, the receive loop and disposal all touch from
    /// different threads.
    /// </summary>
    private readonly object gate = new();
    private readonly Z21MessageDecoder decoder = new();
    /// <summary>
    /// Pending requests in the order they were registered; ProcessPacket tests each one against
    /// every decoded message.
    /// </summary>
    private readonly List<Waiter> waiters = [];
    /// <summary>
    /// Completed with an exception when the session can no longer be used, and canceled on dispose;
    /// asynchronous continuations keep observers from running inline inside the loop that sets it.
    /// </summary>
    private readonly TaskCompletionSource faulted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Linked to the constructor token, so either the caller's cancellation or DisposeAsync stops
    /// both loops and any recovery requests.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private Z21ClientKeepAlive? keepAlive;
    private Task? receiver;
    private Task? health;
    /// <summary>
    /// Raw clock timestamp written by the receive loop and read by the health loop; Interlocked
    /// access keeps the 64-bit value from tearing.
    /// </summary>
    private long lastResponse;
    /// <summary>
    /// Set to 1 by CompareExchange when a recovery starts and reset afterwards, so at most one
    /// recovery runs at a time.
    /// </summary>
    private int restoringBroadcastFlags;
    private bool initialized;
    private bool disposed;

    public Z21Session(IZ21Transport transport, Z21Options options, Z21Diagnostics diagnostics,
        Z21ProtocolMonitor monitor, TimeProvider clock, ILogger logger, CancellationToken cancellationToken)
    {
        this.transport = transport;
        this.options = options;
        this.diagnostics = diagnostics;
        this.monitor = monitor;
        this.clock = clock;
        this.logger = logger;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Seeding the timestamp here gives the health loop a baseline before any reply has
        // arrived.
        lastResponse = clock.GetTimestamp();
    }

    public uint SerialNumber { get; private set; }
    public Z21FirmwareVersion Firmware { get; private set; }
    /// <summary>
    /// Placeholder values until the handshake replaces them.
    /// </summary>
    public Z21HardwareInfoMessage HardwareInfo { get; private set; } = new(0, 0, new Z21FirmwareVersion(0, 0));
    public Z21CodeMessage Code { get; private set; } = new(Z21LockCode.Unknown, 0xFF);
    public Z21SystemStateMessage SystemState { get; private set; } = new(0, 0, 0, 0, 0, 0, 0, 0, 0);
    public Z21BroadcastFlags BroadcastFlags { get; private set; }
    public Z21SessionHealth Health { get; private set; }
    public DateTimeOffset LastResponseUtc { get; private set; }
    /// <summary>
    /// Empty strings stand in for an endpoint the transport has not reported.
    /// </summary>
    public EndPointInfo Endpoint => new(transport.LocalEndPoint?.ToString() ?? "", transport.RemoteEndPoint?.ToString() ?? "");
    public Task Faulted => faulted.Task;

    public event Action<IZ21Message>? MessageReceived;
    public event Action<Z21SessionHealth>? HealthChanged;
    public event Action? Recovered;

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        if (initialized) throw new InvalidOperationException("The Z21 session is already initialized.");
        await transport.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Started before the first request because every request completes only when this loop
        // processes its reply; DisposeAsync awaits the task.
        receiver = ReceiveLoopAsync(lifetime.Token);
        try
        {
            SerialNumber = (await RequestAsync<Z21SerialNumberMessage>(Z21Commands.GetSerialNumber(), cancellationToken).ConfigureAwait(false)).SerialNumber;
            HardwareInfo = await RequestAsync<Z21HardwareInfoMessage>(Z21Commands.GetHardwareInfo(), cancellationToken).ConfigureAwait(false);
            Code = await RequestAsync<Z21CodeMessage>(Z21Commands.GetCode(), cancellationToken).ConfigureAwait(false);
            var firmware = await RequestAsync<Z21FirmwareVersionMessage>(Z21Commands.GetFirmwareVersion(), cancellationToken).ConfigureAwait(false);
            // Keeps the higher of the two reported firmware versions; when they compare equal, the
            // hardware info version is used.
            Firmware = firmware.Firmware.CompareTo(HardwareInfo.Firmware) > 0 ? firmware.Firmware : HardwareInfo.Firmware;
            var required = options.RequiredBroadcastFlags();
            // The set command expects no reply, so the flags are read back separately; a later
            // reply that lacks required bits triggers a recovery.
            await SendAsync(Z21Commands.SetBroadcastFlags(required), cancellationToken).ConfigureAwait(false);
            BroadcastFlags = (await RequestAsync<Z21BroadcastFlagsMessage>(Z21Commands.GetBroadcastFlags(), cancellationToken).ConfigureAwait(false)).Flags;
            SystemState = await RequestAsync<Z21SystemStateMessage>(Z21Commands.GetSystemState(), cancellationToken).ConfigureAwait(false);
            keepAlive = new Z21ClientKeepAlive(TimeSpan.FromSeconds(options.KeepAliveSeconds), clock);
            keepAlive.MarkActivity();
            // Set only after the handshake, so flag replies arriving during the handshake cannot
            // start a recovery in ProcessPacket.
            initialized = true;
            SetHealth(Z21SessionHealth.Online);
            health = HealthLoopAsync(lifetime.Token);
        }
        catch
        {
            // Tears down the receiver and the transport, which leaves this instance disposed and
            // unusable before the original exception is rethrown.
            await DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Matches by message type. GetResult rethrows the original timeout or cancellation exception
    /// instead of an AggregateException before the cast.
    /// </summary>
    public Task<TMessage> RequestAsync<TMessage>(Z21Packet packet, CancellationToken cancellationToken) where TMessage : class, IZ21Message =>
        RequestAsync(packet, static message => message is TMessage, cancellationToken).ContinueWith(
            static task => (TMessage)task.GetAwaiter().GetResult(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    public async Task<IZ21Message> RequestAsync(Z21Packet packet, Func<IZ21Message, bool> match, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(packet);
        ArgumentNullException.ThrowIfNull(match);
        // The waiter is added before the send so that a reply arriving immediately cannot slip
        // past unmatched; the finally block always removes it again.
        var completion = new TaskCompletionSource<IZ21Message>(TaskCreationOptions.RunContinuationsAsynchronously);
        var waiter = new Waiter(match, completion);
        lock (gate) waiters.Add(waiter);
        try
        {
            await SendAsync(packet, cancellationToken).ConfigureAwait(false);
            // Throws TimeoutException once RequestTimeoutMs elapses on the injected clock; if
            // disposal cancels the completion first, it throws TaskCanceledException instead.
            return await completion.Task.WaitAsync(TimeSpan.FromMilliseconds(options.RequestTimeoutMs), clock, cancellationToken).ConfigureAwait(false);
        }
        finally { lock (gate) waiters.Remove(waiter); }
    }

    /// <summary>
    /// Also matches the address, so a broadcast about another locomotive does not complete this
    /// request.
    /// </summary>
    public Task<Z21LocomotiveInfo> GetLocomotiveAsync(int address, CancellationToken cancellationToken) =>
        RequestAsync(Z21Commands.GetLocomotiveInfo(address), message => message is Z21LocomotiveInfo info && info.Address == address, cancellationToken)
            .ContinueWith(task => (Z21LocomotiveInfo)task.GetAwaiter().GetResult(), CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    public Task<Z21TurnoutInfo> GetTurnoutAsync(int functionAddress, CancellationToken cancellationToken) =>
        RequestAsync(Z21Commands.GetTurnoutInfo(functionAddress), message => message is Z21TurnoutInfo info && info.FunctionAddress == functionAddress, cancellationToken)
            .ContinueWith(task => (Z21TurnoutInfo)task.GetAwaiter().GetResult(), CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    public Task<Z21ExtendedAccessoryInfo> GetExtendedAccessoryAsync(int rawAddress, CancellationToken cancellationToken) =>
        RequestAsync(Z21Commands.GetExtendedAccessoryInfo(rawAddress), message => message is Z21ExtendedAccessoryInfo info && info.RawAddress == rawAddress, cancellationToken)
            .ContinueWith(task => (Z21ExtendedAccessoryInfo)task.GetAwaiter().GetResult(), CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    /// <summary>
    /// ProcessPacket has already stored the reply in SystemState by the time this task completes.
    /// </summary>
    public Task<Z21SystemStateMessage> RefreshSystemAsync(CancellationToken cancellationToken) =>
        RequestAsync<Z21SystemStateMessage>(Z21Commands.GetSystemState(), cancellationToken);

    /// <summary>
    /// Counters, keep-alive activity and monitor entries are updated only after the transport
    /// accepts the datagram; if the send throws, none of them are recorded.
    /// </summary>
    public async Task SendAsync(Z21Packet packet, CancellationToken cancellationToken = default)
    {
        var raw = packet.Encode();
        await transport.SendAsync(raw, cancellationToken).ConfigureAwait(false);
        diagnostics.Transmitted();
        keepAlive?.MarkActivity();
        monitor.CaptureDatagram(clock.GetUtcNow(), Z21PacketDirection.Transmit, raw);
        monitor.Add(new Z21MonitorEntry(clock.GetUtcNow(), Z21PacketDirection.Transmit, packet.Header, nameof(Z21Packet), packet.ToString()!, Convert.ToHexString(raw), true));
    }

    /// <summary>
    /// Packs several packets into one datagram. The monitor captures that datagram once, while
    /// diagnostics and per-packet monitor entries count each packet separately, re-encoding it on
    /// its own.
    /// </summary>
    public async Task SendCombinedAsync(IEnumerable<Z21Packet> packets, CancellationToken cancellationToken = default)
    {
        var list = packets.ToArray();
        var raw = Z21DatagramCodec.Encode(list);
        await transport.SendAsync(raw, cancellationToken).ConfigureAwait(false);
        keepAlive?.MarkActivity();
        monitor.CaptureDatagram(clock.GetUtcNow(), Z21PacketDirection.Transmit, raw);
        foreach (var packet in list)
        {
            diagnostics.Transmitted();
            monitor.Add(new Z21MonitorEntry(clock.GetUtcNow(), Z21PacketDirection.Transmit, packet.Header, nameof(Z21Packet), packet.ToString()!, Convert.ToHexString(packet.Encode()), true));
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var received = await transport.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                monitor.CaptureDatagram(clock.GetUtcNow(), Z21PacketDirection.Receive, received.Span);
                // One datagram can hold several packets plus framing errors; each error is logged
                // together with the hex of the whole datagram.
                var batch = Z21DatagramCodec.Decode(received.Span);
                foreach (var error in batch.Errors)
                {
                    diagnostics.Invalid();
                    monitor.Add(new Z21MonitorEntry(clock.GetUtcNow(), Z21PacketDirection.Receive, 0, error.Code, error.Code, Convert.ToHexString(received.Span), false));
                }
                foreach (var packet in batch.Packets) ProcessPacket(packet);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception) when (exception is System.Net.Sockets.SocketException or System.IO.IOException or InvalidOperationException)
        {
            // Only socket, IO and invalid-operation errors fault the session; cancellation during
            // disposal ends the loop quietly.
            faulted.TrySetException(exception);
        }
    }

    private void ProcessPacket(Z21Packet packet)
    {
        IZ21Message message;
        // A packet the decoder rejects is counted and logged, then dropped. It neither refreshes
        // lastResponse nor completes any waiter, so such packets do not keep health Online.
        try { message = decoder.Decode(packet); }
        catch (Z21ProtocolException)
        {
            diagnostics.Invalid(); diagnostics.XorError();
            monitor.Add(new Z21MonitorEntry(clock.GetUtcNow(), Z21PacketDirection.Receive, packet.Header, "InvalidXBus", "XOR error", Convert.ToHexString(packet.Encode()), false));
            return;
        }
        var now = clock.GetUtcNow();
        // Every decoded packet counts as a response for the health loop, including unknown
        // messages.
        Interlocked.Exchange(ref lastResponse, clock.GetTimestamp());
        LastResponseUtc = now;
        diagnostics.Received(now);
        if (message is UnknownZ21Message or Z21UnknownXBusCommandMessage) diagnostics.Unknown();
        if (message is Z21RBusFeedback) diagnostics.RBus();
        if (message is Z21RailComData) diagnostics.RailCom();
        if (message is Z21LocoNetPacket) diagnostics.LocoNet();
        if (message is Z21CanDetectorData) diagnostics.Can();
        if (message is Z21LocomotiveInfo loco) diagnostics.Locomotive(loco.Address);
        if (message is Z21TurnoutInfo turnout) diagnostics.Accessory(turnout.FunctionAddress);
        if (message is Z21ExtendedAccessoryInfo accessory) diagnostics.Accessory(accessory.RawAddress);
        switch (message)
        {
            case Z21SystemStateMessage state: SystemState = state; break;
            case Z21BroadcastFlagsMessage flags:
                BroadcastFlags = flags.Flags;
                // Runs only if some required bit is missing from the reported flags, for example
                // when two bits are required and the reply carries just one. The task is discarded
                // because its replies must arrive through this same receive loop.
                if (initialized && (flags.Flags & options.RequiredBroadcastFlags()) != options.RequiredBroadcastFlags() &&
                    Interlocked.CompareExchange(ref restoringBroadcastFlags, 1, 0) == 0) _ = RestoreBroadcastFlagsAsync();
                break;
            // Replaces the whole CentralState: power on sets it to 0, and power off sets it to
            // TrackVoltageOff.
            case Z21TrackPowerMessage power: SystemState = SystemState with { CentralState = power.On ? 0 : Z21CentralState.TrackVoltageOff }; break;
            case Z21EmergencyStopMessage: SystemState = SystemState with { CentralState = Z21CentralState.EmergencyStop }; break;
            case Z21ProgrammingModeMessage: SystemState = SystemState with { CentralState = Z21CentralState.ProgrammingMode }; break;
            case Z21ShortCircuitMessage: SystemState = SystemState with { CentralState = Z21CentralState.ShortCircuit }; break;
            case Z21SystemStatusMessage status: SystemState = SystemState with { CentralState = status.CentralState }; break;
        }
        // Any decoded packet returns health to Online, which clears a Degraded state.
        SetHealth(Z21SessionHealth.Online);
        // The entry is marked invalid only for an unknown message whose reason is
        // "invalid-payload".
        monitor.Add(new Z21MonitorEntry(now, Z21PacketDirection.Receive, packet.Header, message.GetType().Name, Summary(message), Convert.ToHexString(packet.Encode()), message is not UnknownZ21Message { Reason: "invalid-payload" }));
        Waiter[] completed;
        lock (gate)
        {
            // Every matching waiter completes, so two concurrent requests with equal predicates
            // share one reply. Waiters are completed outside the lock.
            completed = waiters.Where(waiter => SafeMatch(waiter.Match, message)).ToArray();
            foreach (var waiter in completed) waiters.Remove(waiter);
        }
        foreach (var waiter in completed) waiter.Completion.TrySetResult(message);
        // Observer exceptions are logged and swallowed so they cannot end the receive loop.
        try { MessageReceived?.Invoke(message); }
        catch (Exception exception) { logger.LogWarning("Z21 message observer failed ({ErrorType})", exception.GetType().Name); }
    }

    /// <summary>
    /// Repeats the handshake on the lifetime token and raises Recovered only after every step
    /// succeeds; the finally block clears the flag so a later loss can trigger a new recovery.
    /// </summary>
    private async Task RestoreBroadcastFlagsAsync()
    {
        try
        {
            var required = options.RequiredBroadcastFlags();
            logger.LogInformation("Z21 client registration was lost; reinitializing the logical session");
            SerialNumber = (await RequestAsync<Z21SerialNumberMessage>(Z21Commands.GetSerialNumber(), lifetime.Token).ConfigureAwait(false)).SerialNumber;
            HardwareInfo = await RequestAsync<Z21HardwareInfoMessage>(Z21Commands.GetHardwareInfo(), lifetime.Token).ConfigureAwait(false);
            Code = await RequestAsync<Z21CodeMessage>(Z21Commands.GetCode(), lifetime.Token).ConfigureAwait(false);
            var firmware = await RequestAsync<Z21FirmwareVersionMessage>(Z21Commands.GetFirmwareVersion(), lifetime.Token).ConfigureAwait(false);
            Firmware = firmware.Firmware.CompareTo(HardwareInfo.Firmware) > 0 ? firmware.Firmware : HardwareInfo.Firmware;
            await SendAsync(Z21Commands.SetBroadcastFlags(required), lifetime.Token).ConfigureAwait(false);
            BroadcastFlags = (await RequestAsync<Z21BroadcastFlagsMessage>(Z21Commands.GetBroadcastFlags(), lifetime.Token).ConfigureAwait(false)).Flags;
            SystemState = await RequestAsync<Z21SystemStateMessage>(Z21Commands.GetSystemState(), lifetime.Token).ConfigureAwait(false);
            try { Recovered?.Invoke(); }
            catch (Exception exception) { logger.LogWarning("Z21 recovery observer failed ({ErrorType})", exception.GetType().Name); }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { } 
        catch (Exception exception) when (exception is System.Net.Sockets.SocketException or System.IO.IOException or TimeoutException or Z21ProtocolException or InvalidOperationException)
        {
            // Request timeouts surface here as TimeoutException and fault the session just like
            // transport errors.
            faulted.TrySetException(exception);
        }
        finally { Interlocked.Exchange(ref restoringBroadcastFlags, 0); }
    }

    private async Task HealthLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Checks once per second using the injected clock, so tests can advance time
                // without waiting.
                await Task.Delay(TimeSpan.FromSeconds(1), clock, cancellationToken).ConfigureAwait(false);
                // Silence is measured from the last decoded packet. With DegradedAfterSeconds 5
                // and OfflineAfterSeconds 10, 6 s of silence gives Degraded, and 10 s gives
                // Offline, faults the session and ends the loop.
                var silence = clock.GetElapsedTime(Interlocked.Read(ref lastResponse), clock.GetTimestamp());
                if (silence >= TimeSpan.FromSeconds(options.OfflineAfterSeconds))
                {
                    SetHealth(Z21SessionHealth.Offline);
                    faulted.TrySetException(new TimeoutException("Z21 stopped responding."));
                    return;
                }
                if (silence >= TimeSpan.FromSeconds(options.DegradedAfterSeconds)) SetHealth(Z21SessionHealth.Degraded);
                // The keep-alive poll's reply refreshes lastResponse and also re-checks the
                // broadcast flags, which can start a recovery.
                if (keepAlive?.IsDue == true) await SendAsync(Z21Commands.GetBroadcastFlags(), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception) { faulted.TrySetException(exception); }
    }

    /// <summary>
    /// Raises HealthChanged only when the value actually changes; both loops call this method.
    /// </summary>
    private void SetHealth(Z21SessionHealth value)
    {
        if (Health == value) return;
        Health = value;
        try { HealthChanged?.Invoke(value); }
        catch (Exception exception) { logger.LogWarning("Z21 health observer failed ({ErrorType})", exception.GetType().Name); }
    }

    /// <summary>
    /// A predicate that throws counts as no match instead of breaking packet processing.
    /// </summary>
    private static bool SafeMatch(Func<IZ21Message, bool> match, IZ21Message message)
    {
        try { return match(message); }
        catch { return false; }
    }

    /// <summary>
    /// One-line text for monitor entries; the P0 format shows a NormalizedSpeed of 0.5 as fifty
    /// percent.
    /// </summary>
    private static string Summary(IZ21Message message) => message switch
    {
        Z21LocomotiveInfo loco => $"Loco {loco.Address} {loco.Direction} {loco.NormalizedSpeed:P0}",
        Z21TurnoutInfo turnout => $"Turnout {turnout.FunctionAddress} {turnout.Position}",
        Z21SystemStateMessage state => $"System {state.CentralState}",
        Z21RBusFeedback feedback => $"R-BUS group {feedback.GroupIndex}",
        Z21RailComData railCom => $"RailCom loco {railCom.LocomotiveAddress}",
        _ => message.GetType().Name,
    };

    /// <summary>
    /// Steps run in a fixed order: log off while the transport is still open, cancel lifetime, then
    /// dispose the transport so a blocked receive returns before the loops are awaited.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        disposed = true;
        if (transport.IsOpen)
        {
            try { await SendAsync(Z21Commands.Logoff()).ConfigureAwait(false); }
            catch (Exception exception) when (exception is System.Net.Sockets.SocketException or System.IO.IOException or InvalidOperationException) { }
        }
        await lifetime.CancelAsync().ConfigureAwait(false);
        await transport.DisposeAsync().ConfigureAwait(false);
        // A loop is null when initialization failed before it started.
        foreach (var task in new[] { receiver, health }.Where(task => task is not null))
        {
            try { await task!.ConfigureAwait(false); }
            catch (Exception exception) when (exception is OperationCanceledException or System.Net.Sockets.SocketException or System.IO.IOException or ObjectDisposedException) { }
        }
        Waiter[] pending;
        lock (gate) { pending = waiters.ToArray(); waiters.Clear(); }
        // Requests still awaiting a reply end with TaskCanceledException.
        foreach (var waiter in pending) waiter.Completion.TrySetCanceled();
        // Has no effect if the session has already faulted.
        faulted.TrySetCanceled();
        lifetime.Dispose();
    }

    /// <summary>
    /// Pairs a request's predicate with the completion source that ProcessPacket sets when the
    /// predicate matches.
    /// </summary>
    private sealed record Waiter(Func<IZ21Message, bool> Match, TaskCompletionSource<IZ21Message> Completion);
}
