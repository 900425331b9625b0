/*
 * Translates adapter commands for locomotives, accessories and the digital system into LocoNet
 * frames on a send scheduler, and turns incoming LocoNet messages back into adapter observations.
 * Each Handle overload checks the ids, then starts a task that is not awaited; ObserveAsync logs
 * its failures, and observations are published when the scheduler reports a successful send.
 * Scheduler events (OnMessage, OnSessionChanged) update the shared locomotive, slot, accessory and
 * feedback maps under one lock and publish what changed. A per-locomotive or per-accessory
 * semaphore makes commands for one target run one at a time. Messages reach a client only between
 * Connected and Disconnected. Until ExecuteAsync runs, commands use a token that never cancels.
 */
using PelroVik.Adapter.Core;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Protocol.LocoNet;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PelroVik.Adapter.LocoNet;

/// <summary>
/// Runs as a hosted background service so that the host's stopping token can cancel in-flight
/// commands, and serves all three command-handler interfaces from one shared state.
/// </summary>
public sealed class LocoNetAdapterRuntime : BackgroundService, IAdapterCommandHandler, IAdapterAccessoryCommandHandler, IAdapterSystemCommandHandler
{
    private readonly LocoNetSendScheduler scheduler;
    private readonly LocoNetDiagnostics diagnostics;
    private readonly TimeProvider clock;
    private readonly ILogger<LocoNetAdapterRuntime> logger;
    /// <summary>
    /// Guards every dictionary, emit, the context strings and mutable fields of state objects that
    /// are reached through the maps.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, LocomotiveState> locomotives = new();
    /// <summary>
    /// Reverse index from LocoNet slot number to locomotive. ApplySlot maintains it, and it lets
    /// incoming speed and function frames, which carry only a slot, find their locomotive.
    /// </summary>
    private readonly Dictionary<byte, LocomotiveState> slots = new();
    /// <summary>
    /// Pending slot-data waits, keyed by digital address rather than slot. All waiters for an
    /// address complete together on the first slot data for that address.
    /// </summary>
    private readonly Dictionary<int, List<TaskCompletionSource<SlotDataMessage>>> slotWaiters = new();
    private readonly Dictionary<Guid, AccessoryState> accessories = new();
    /// <summary>
    /// Latest sensor observation per sensor address. It is cleared on each session change.
    /// </summary>
    private readonly Dictionary<int, FeedbackObservation> feedback = new();
    /// <summary>
    /// A single revision counter shared by all sensor ports. It is not reset when the feedback map
    /// is cleared.
    /// </summary>
    private long feedbackRevision;
    /// <summary>
    /// Null while no client is attached. Publish then drops messages.
    /// </summary>
    private Action<AdapterMessage>? emit;
    /// <summary>
    /// Context id of the last accepted locomotive full-state sync. Locomotive commands carrying any
    /// other context are ignored.
    /// </summary>
    private string locomotiveContext = "";
    private string accessoryContext = "";
    /// <summary>
    /// Last context seen on a system command. It is only echoed on system observations, never
    /// checked.
    /// </summary>
    private string systemContext = "";
    private long systemRevision;
    private CancellationToken lifetime;

    public LocoNetAdapterRuntime(
        LocoNetSendScheduler scheduler,
        LocoNetDiagnostics diagnostics,
        TimeProvider clock,
        ILogger<LocoNetAdapterRuntime> logger)
    {
        this.scheduler = scheduler;
        this.diagnostics = diagnostics;
        this.clock = clock;
        this.logger = logger;
        // Subscribed here and unsubscribed in Dispose. Events can therefore arrive before
        // ExecuteAsync has set lifetime.
        scheduler.MessageReceived += OnMessage;
        scheduler.SessionChanged += OnSessionChanged;
    }

    public void Connected(Action<AdapterMessage> output)
    {
        lock (gate)
        {
            // Hardware state and a feedback snapshot are published only when no output was
            // attached before. A repeated Connected just swaps the destination.
            var notifyReconnect = emit is null;
            emit = output;
            if (!notifyReconnect)
                return;
            // Publish takes gate again. Monitor locks are reentrant on the same thread, so calling
            // it here does not deadlock.
            PublishHardware(scheduler.IsConnected);
            PublishFeedbackSnapshot();
        }
    }

    public void Disconnected()
    {
        lock (gate)
            emit = null;
    }

    private void OnSessionChanged(bool connected)
    {
        lock (gate)
        {
            // Dropping old reports means the snapshot after a reconnect or disconnect holds only
            // sensors reported in the current session.
            feedback.Clear();
            PublishHardware(connected);
            PublishFeedbackSnapshot();
        }
    }

    private void PublishHardware(bool connected)
    {
        Publish(new AdapterMessage
        {
            HardwareConnectionChanged = new HardwareConnectionObservation
            {
                Available = connected,
                State = connected ? "connected" : "disconnected",
                Reason = connected ? "" : "serial_disconnected",
                TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds()
            }
        });
    }

    private void PublishFeedbackSnapshot()
    {
        var snapshot = new FeedbackFullStateSnapshot();
        // Values are cloned so the published snapshot shares no instances with the stored map.
        snapshot.Feedback.AddRange(feedback.Values.Select(value => value.Clone()));
        Publish(new AdapterMessage { FeedbackFullStateSnapshot = snapshot });
    }

    public void Handle(LocomotiveCommand command)
    {
        // A command with an unparsable command or context id is dropped without any failure
        // message.
        if (!Guid.TryParse(command.CommandId, out _) || !Guid.TryParse(command.ContextId, out _))
            return;
        // The task is started but not awaited, so Handle returns before any frame is sent.
        Run(command.Kind == LocomotiveCommandKind.RequestFullState
            ? SynchronizeLocomotivesAsync(command, lifetime)
            : ExecuteLocomotiveAsync(command, lifetime));
    }

    public void Handle(AccessoryCommand command)
    {
        if (!Guid.TryParse(command.CommandId, out _) || !Guid.TryParse(command.ContextId, out _))
            return;
        // Accessory sync completes synchronously and takes no token. It cannot be cancelled.
        Run(command.Kind == AccessoryCommandKind.RequestAccessoryFullState
            ? SynchronizeAccessoriesAsync(command)
            : ExecuteAccessoryAsync(command, lifetime));
    }

    public void Handle(DigitalSystemCommand command)
    {
        if (!Guid.TryParse(command.CommandId, out _) || !Guid.TryParse(command.ContextId, out _))
            return;
        // The context is stored before the command runs, so unsolicited system observations carry
        // it even if the command later fails.
        systemContext = command.ContextId;
        Run(ExecuteSystemAsync(command, lifetime));
    }

    private async Task ExecuteSystemAsync(DigitalSystemCommand command, CancellationToken cancellationToken)
    {
        if (command.Kind == DigitalSystemCommandKind.RequestDigitalSystemState)
        {
            // The state request publishes nothing itself. The slot 0 reply is turned into a system
            // observation by OnMessage.
            await scheduler.EnqueueAsync(SlotRequestMessage.Create(0).Frame, LocoNetSendPriority.Normal, false, null, cancellationToken);
            return;
        }

        // Any other kind yields null and ends the command silently.
        var frame = command.Kind switch
        {
            DigitalSystemCommandKind.TrackPowerOn => LocoNetFrame.Create(LocoNetOpcodes.GlobalPowerOn),
            DigitalSystemCommandKind.TrackPowerOff => LocoNetFrame.Create(LocoNetOpcodes.GlobalPowerOff),
            DigitalSystemCommandKind.EmergencyIdle => LocoNetFrame.Create(LocoNetOpcodes.Idle),
            _ => null
        };
        if (frame is null)
            return;
        var result = await scheduler.EnqueueAsync(frame, LocoNetSendPriority.Critical, false, cancellationToken: cancellationToken);
        if (result.Success)
        {
            // The default arm is reached only for EmergencyIdle, because other kinds returned
            // above.
            var state = command.Kind switch { DigitalSystemCommandKind.TrackPowerOn => DigitalSystemState.DigitalSystemTrackPowerOn, DigitalSystemCommandKind.TrackPowerOff => DigitalSystemState.DigitalSystemTrackPowerOff, _ => DigitalSystemState.DigitalSystemEmergencyIdle };
            PublishSystem(state, command.CommandId, command.ContextId);
        }
    }

    /// <summary>
    /// The observing task is discarded, so no exception from a command reaches the caller of
    /// Handle.
    /// </summary>
    private void Run(Task task) => ObserveAsync(task);

    private async Task ObserveAsync(Task task)
    {
        // Cancellation is swallowed only when the host is stopping. Any other cancellation,
        // including a slot wait being cancelled, falls through and is logged as a warning.
        try
        {
            await task;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged, not its message.
            logger.LogWarning("LocoNet command failed ({ErrorType})", exception.GetType().Name);
        }
    }

    private async Task SynchronizeLocomotivesAsync(LocomotiveCommand command, CancellationToken cancellationToken)
    {
        // The new locomotive set is built apart from the maps, so an invalid entry ends the sync
        // before any locomotive is added or removed.
        var next = new Dictionary<Guid, LocomotiveState>();
        foreach (var definition in command.Locomotives)
        {
            // Addresses must lie in 1..16383, and every listed function number must lie in
            // 0..MaximumFunctionNumber.
            if (!Guid.TryParse(definition.LocomotiveId, out var id) ||
                definition.DigitalAddress is < 1 or > 16383 ||
                definition.FunctionNumbers.Any(n => n is < 0 or > LocoNetFunctionState.MaximumFunctionNumber))
            {
                logger.LogWarning("Cannot synchronize invalid/unbound locomotive {LocomotiveId}", definition.LocomotiveId);
                // Returning here publishes no snapshot and leaves locomotiveContext unchanged, so
                // later commands still need the previous context.
                return;
            }
            lock (gate)
            {
                // Existing state objects are reused so that slot, speed, direction and functions
                // survive a resync. If an id is listed twice, the later entry wins in next.
                if (!locomotives.TryGetValue(id, out var state))
                    state = new LocomotiveState(id);
                state.Definition = definition.Clone();
                next[id] = state;
            }
        }

        lock (gate)
        {
            // The context switches only after every entry passed validation.
            locomotiveContext = command.ContextId;
            // The keys are copied with ToArray because the dictionary is changed inside the loop.
            // A removed locomotive also gives up its slot index entry.
            foreach (var id in locomotives.Keys.Where(id => !next.ContainsKey(id)).ToArray())
            {
                if (locomotives[id].Slot is { } removedSlot)
                    slots.Remove(removedSlot);
                locomotives.Remove(id);
            }
            foreach (var item in next)
                locomotives[item.Key] = item.Value;
        }

        // Locomotives are acquired one after another. A failed acquisition is ignored, and that
        // locomotive is still reported with whatever state it holds.
        foreach (var state in next.Values)
        {
            await AcquireAsync(state, cancellationToken);
        }

        var snapshot = new FullStateSnapshot { CommandId = command.CommandId, ContextId = command.ContextId };
        lock (gate)
            snapshot.Locomotives.AddRange(next.Values.Select(state => Observation(state, command.CommandId, command.ContextId)));
        Publish(new AdapterMessage { FullStateSnapshot = snapshot });
    }

    /// <summary>
    /// Gets a slot in two steps. An address request is answered with slot data (3 s limit), which
    /// is applied; then the slot is moved onto itself, LocoNet's null move that marks it in use,
    /// and the confirmation is applied. The result is true when any reply bound a slot. A waiter
    /// whose send fails or times out stays registered until later slot data for that address
    /// arrives.
    /// </summary>
    private async Task<bool> AcquireAsync(LocomotiveState state, CancellationToken cancellationToken)
    {
        // The waiter is registered before the request is sent so that a reply arriving before the
        // await is not missed.
        var first = WaitForSlot(state.Definition.DigitalAddress);
        var request = await scheduler.EnqueueAsync(LocomotiveAddressRequestMessage.Create(state.Definition.DigitalAddress).Frame, LocoNetSendPriority.Normal, cancellationToken: cancellationToken);
        if (!request.Success)
            return false;
        SlotDataMessage slot;
        // WaitAsync throws TimeoutException after 3 s. Cancellation propagates to ObserveAsync
        // instead.
        try { slot = await first.WaitAsync(TimeSpan.FromSeconds(3), cancellationToken); }
        catch (TimeoutException) { return false; }
        ApplySlot(slot);

        var acquired = WaitForSlot(state.Definition.DigitalAddress);
        var acquisition = await scheduler.EnqueueAsync(SlotMoveMessage.Create(slot.Slot, slot.Slot).Frame, LocoNetSendPriority.Normal, cancellationToken: cancellationToken);
        if (!acquisition.Success)
            return false;
        try { ApplySlot(await acquired.WaitAsync(TimeSpan.FromSeconds(3), cancellationToken)); }
        catch (TimeoutException) { /* Status/function frames remain authoritative. */ }
        // The first reply was already applied, so this can be true even when the confirmation
        // timed out.
        return state.Slot.HasValue;
    }

    private Task<SlotDataMessage> WaitForSlot(int address)
    {
        // Continuations run asynchronously, so TrySetResult in ApplySlot, called on the
        // scheduler's event thread, does not run the awaiting command inline.
        var source = new TaskCompletionSource<SlotDataMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate)
        {
            if (!slotWaiters.TryGetValue(address, out var waiters))
                slotWaiters[address] = waiters = new List<TaskCompletionSource<SlotDataMessage>>();
            waiters.Add(source);
        }
        return source.Task;
    }

    private async Task ExecuteLocomotiveAsync(LocomotiveCommand command, CancellationToken cancellationToken)
    {
        if (command.Kind == LocomotiveCommandKind.EmergencyStopAll)
        {
            // One Idle broadcast at Critical priority stops the layout. After it is accepted,
            // every known locomotive is marked emergency-stopped with LocoNet speed 1, whatever
            // its context.
            var emergency = await scheduler.EnqueueAsync(LocoNetFrame.Create(LocoNetOpcodes.Idle), LocoNetSendPriority.Critical, cancellationToken: cancellationToken);
            if (!emergency.Success) return;
            LocomotiveState[] locomotives;
            lock (gate) locomotives = this.locomotives.Values.ToArray();
            foreach (var stopped in locomotives)
            {
                stopped.Emergency = true;
                stopped.Speed = 1;
                EmitState(stopped, command.CommandId, command.ContextId);
            }
            return;
        }

        // Single-locomotive commands need a known locomotive and the current locomotive context.
        // Otherwise they end silently.
        if (!Guid.TryParse(command.LocomotiveId, out var id))
            return;
        LocomotiveState? state;
        lock (gate)
            locomotives.TryGetValue(id, out state);
        if (state is null || command.ContextId != locomotiveContext)
            return;

        // Commands for one locomotive queue on its semaphore in arrival order. A locomotive
        // without a slot is acquired lazily here.
        await state.Commands.WaitAsync(cancellationToken);
        try
        {
            if (!state.Slot.HasValue && !await AcquireAsync(state, cancellationToken))
                return;
            // Not null here: either a slot was already bound, or AcquireAsync returned true only
            // because one was bound.
            var slot = state.Slot!.Value;
            LocoNetFrame frame;
            LocoNetSendPriority priority = LocoNetSendPriority.Normal;
            string? coalescingKey = null;
            switch (command.Kind)
            {
                case LocomotiveCommandKind.SetLocomotiveSpeed:
                    // The cached state changes before the send. If the send fails, the new value
                    // stays but no observation is emitted.
                    state.Speed = NormalizedSpeed(command.NormalizedSpeed);
                    state.Emergency = false;
                    frame = LocomotiveSpeedMessage.Create(slot, state.Speed).Frame;
                    priority = LocoNetSendPriority.Coalescable;
                    // The key is per locomotive, so speed frames for different locomotives never
                    // share a coalescing key.
                    coalescingKey = $"speed:{state.Id}";
                    break;
                case LocomotiveCommandKind.StopLocomotive:
                    state.Speed = 0;
                    state.Emergency = false;
                    // Speed 0 is a normal stop, unlike the emergency value 1, and is sent at High
                    // priority.
                    frame = LocomotiveSpeedMessage.Create(slot, 0).Frame;
                    priority = LocoNetSendPriority.High;
                    break;
                case LocomotiveCommandKind.EmergencyStopLocomotive:
                    state.Speed = 1;
                    state.Emergency = true;
                    frame = LocomotiveSpeedMessage.Create(slot, 1).Frame;
                    priority = LocoNetSendPriority.Critical;
                    break;
                case LocomotiveCommandKind.SetLocomotiveDirection:
                    state.Forward = command.Direction == LocomotiveDirection.Forward;
                        // Direction goes out in the same frame as F0–F4, because they share one
                        // byte, as ApplySlot's decoding shows.
                        frame = LocoNetFunctionEncoder.EncodeTraditional(slot, state.Forward, state.Functions);
                    break;
                case LocomotiveCommandKind.SetLocomotiveFunction:
                    // An out-of-range number returns without changing state. The finally block
                    // still releases the semaphore.
                    if (command.FunctionNumber is < 0 or > LocoNetFunctionState.MaximumFunctionNumber) return;
                    state.Functions[command.FunctionNumber] = command.FunctionOn;
                    // F0–F4 use the direction/function frame, F5–F8 the sound frame, and F9–F28
                    // the Uhlenbrock frame. F29–F68 use an immediate packet addressed by digital
                    // address instead of slot, and above F68 only a warning is logged. For
                    // example, F12 goes through EncodeUhlenbrock and F40 through
                    // EncodeImmediateFunctions.
                    if (command.FunctionNumber <= 4)
                        frame = LocoNetFunctionEncoder.EncodeTraditional(slot, state.Forward, state.Functions);
                    else if (command.FunctionNumber <= 8)
                        frame = LocoNetFunctionEncoder.EncodeSound(slot, state.Functions);
                    else if (command.FunctionNumber <= 28)
                        frame = LocoNetFunctionEncoder.EncodeUhlenbrock(slot, command.FunctionNumber, state.Functions);
                    else if (command.FunctionNumber > 68)
                    {
                        logger.LogWarning("Function F{Function} is representable but not supported by the negotiated Intellibox immediate-packet mechanism", command.FunctionNumber);
                        return;
                    }
                    else
                    {
                        frame = LocoNetFunctionEncoder.EncodeImmediateFunctions(
                            state.Definition.DigitalAddress,
                            command.FunctionNumber,
                            state.Functions).Frame;
                    }
                    break;
                case LocomotiveCommandKind.RequestLocomotiveState:
                    // The observation is emitted when the query is accepted and carries cached
                    // state. The reply updates state later through OnMessage.
                    var query = await scheduler.EnqueueAsync(SlotRequestMessage.Create(slot).Frame, LocoNetSendPriority.Normal, cancellationToken: cancellationToken);
                    if (query.Success) EmitState(state, command.CommandId, command.ContextId);
                    return;
                default:
                    return;
            }
            // Only speed commands carry a coalescing key. For all others it stays null.
            var result = await scheduler.EnqueueAsync(frame, priority, coalesceKey: coalescingKey, cancellationToken: cancellationToken);
            if (result.Success) EmitState(state, command.CommandId, command.ContextId);
        }
        finally
        {
            // Every early return inside the try also passes through here, so the semaphore is
            // always released.
            state.Commands.Release();
        }
    }

    /// <summary>
    /// Replaces the accessory set in one locked step. Unparsable ids are skipped rather than
    /// aborting, existing entries keep their outputs and state, unlisted ones are removed, and a
    /// snapshot of the remaining set is published.
    /// </summary>
    private Task SynchronizeAccessoriesAsync(AccessoryCommand command)
    {
        lock (gate)
        {
            accessoryContext = command.ContextId;
            var ids = new HashSet<Guid>();
            foreach (var definition in command.Accessories)
            {
                if (!Guid.TryParse(definition.AccessoryId, out var id))
                    continue;
                ids.Add(id);
                if (!accessories.TryGetValue(id, out var state))
                    accessories[id] = state = new AccessoryState(id);
                state.Definition = definition.Clone();
            }
            foreach (var id in accessories.Keys.Where(id => !ids.Contains(id)).ToArray())
                accessories.Remove(id);
            var snapshot = new AccessoryFullStateSnapshot { CommandId = command.CommandId, ContextId = command.ContextId };
            snapshot.Accessories.AddRange(accessories.Values.Select(state => AccessoryObservation(state, command.CommandId, command.ContextId)));
            Publish(new AdapterMessage { AccessoryFullStateSnapshot = snapshot });
        }
        return Task.CompletedTask;
    }

    private async Task ExecuteAccessoryAsync(AccessoryCommand command, CancellationToken cancellationToken)
    {
        if (!Guid.TryParse(command.AccessoryId, out var id))
            return;
        AccessoryState? state;
        lock (gate)
            accessories.TryGetValue(id, out state);
        if (state is null || command.ContextId != accessoryContext)
            return;

        await state.Commands.WaitAsync(cancellationToken);
        try
        {
            if (command.Kind == AccessoryCommandKind.RequestAccessoryState)
            {
                // Each distinct output address is queried once, and send results are ignored. The
                // observation published right after reflects cached state, and replies arrive
                // later as switch reports.
                foreach (var address in state.Definition.StateMappings.SelectMany(m => m.OutputCommands).Select(c => c.Address).Distinct())
                    await scheduler.EnqueueAsync(SwitchStateRequestMessage.Create(address).Frame, LocoNetSendPriority.Normal, cancellationToken: cancellationToken);
                Publish(new AdapterMessage { AccessoryStateChanged = AccessoryObservation(state, command.CommandId, command.ContextId) });
                return;
            }

            // SingleOrDefault throws if two mappings share the target state, and ObserveAsync logs
            // that.
            var mapping = state.Definition.StateMappings.SingleOrDefault(m => m.State == command.TargetState);
            if (mapping is null)
            {
                PublishAccessoryFailure(command, "unmapped_state");
                return;
            }
            foreach (var output in mapping.OutputCommands)
            {
                // Outputs are processed in order. A bad address or failed send stops the command,
                // but frames already sent for earlier outputs are not undone.
                if (output.Address is < 1 or > 2048)
                {
                    PublishAccessoryFailure(command, "invalid_address");
                    return;
                }
                var direction = output.Closed ? LocoNetSwitchDirection.Closed : LocoNetSwitchDirection.Thrown;
                var result = await scheduler.EnqueueAsync(
                    SwitchRequestMessage.Create(output.Address, direction, output.Active, ensureAddressOutput: true).Frame,
                    LocoNetSendPriority.Normal,
                    requiresLack: true,
                    cancellationToken: cancellationToken);
                if (!result.Success)
                {
                    PublishAccessoryFailure(command, result.Status.ToString());
                    return;
                }
                // An active output is followed by the same request with the output off, pulsing
                // the address.
                if (output.Active)
                {
                    var clear = await scheduler.EnqueueAsync(
                        SwitchRequestMessage.Create(output.Address, direction, false, ensureAddressOutput: true).Frame,
                        LocoNetSendPriority.Normal,
                        requiresLack: true,
                        cancellationToken: cancellationToken);
                    if (!clear.Success)
                    {
                        PublishAccessoryFailure(command, clear.Status.ToString());
                        return;
                    }
                }
                // The commanded direction is recorded only after its frames were accepted, so
                // ApplySwitchReport can later match mappings against it.
                lock (gate)
                    state.Outputs[output.Address] = output.Closed;
            }
            lock (gate)
            {
                // The target state and revision change only after every output succeeded.
                state.State = command.TargetState;
                state.Revision++;
                Publish(new AdapterMessage { AccessoryStateChanged = AccessoryObservation(state, command.CommandId, command.ContextId) });
            }
        }
        finally
        {
            state.Commands.Release();
        }
    }

    /// <summary>
    /// Runs on the scheduler's event thread. Each message type updates its own part of the state
    /// and publishes an observation.
    /// </summary>
    private void OnMessage(ILocoNetMessage message)
    {
        switch (message)
        {
            case SensorReportMessage report:
                lock (gate)
                {
                    // Because the revision is shared, reports on port 5 and then port 9 get
                    // revisions 1 and 2.
                    var value = new FeedbackObservation
                    {
                        ModuleReference = "loconet",
                        Port = report.Address,
                        Occupied = report.Active,
                        Revision = ++feedbackRevision,
                        TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds()
                    };
                    // The last report per address replaces the earlier one.
                    feedback[report.Address] = value;
                    Publish(new AdapterMessage { FeedbackStateChanged = value.Clone() });
                }
                break;
            case SlotDataMessage data:
                // Applying first completes any slot waiters for this address before the
                // master-slot check.
                ApplySlot(data);
                if (data.Slot == 0)
                {
                    // Some command stations/throttles use the master slot for
                    // track power while other LocoNet peers broadcast status
                    // through the ordinary sense-4 emergency/resume frames.
                    var state = (data.TrackStatus & 0x02) == 0
                        ? DigitalSystemState.DigitalSystemEmergencyIdle
                        : (data.TrackStatus & 0x01) != 0 ? DigitalSystemState.DigitalSystemTrackPowerOn : DigitalSystemState.DigitalSystemTrackPowerOff;
                    // For example, TrackStatus 0x03 gives TrackPowerOn, 0x02 gives TrackPowerOff,
                    // and 0x01 or 0x00 gives EmergencyIdle. Unsolicited observations carry an
                    // empty command id.
                    PublishSystem(state, "", systemContext);
                }
                break;
            case LocomotiveSpeedMessage speed:
                // Frames for slots not bound to a known locomotive are ignored.
                lock (gate)
                    if (slots.TryGetValue(speed.Slot, out var speedState))
                    {
                        speedState.Speed = speed.Speed;
                        speedState.Emergency = speed.EmergencyStop;
                        EmitState(speedState, "", locomotiveContext);
                    }
                break;
            case LocomotiveDirectionFunctionsMessage functions:
                lock (gate)
                    if (slots.TryGetValue(functions.Slot, out var functionState))
                    {
                        functionState.Forward = functions.Forward;
                        // This message carries only direction and F0–F4. Higher functions keep
                        // their cached values.
                        functionState.Functions[0] = functions.Function0;
                        functionState.Functions[1] = functions.Function1;
                        functionState.Functions[2] = functions.Function2;
                        functionState.Functions[3] = functions.Function3;
                        functionState.Functions[4] = functions.Function4;
                        EmitState(functionState, "", locomotiveContext);
                    }
                break;
            case LocomotiveSoundFunctionsMessage functions:
                lock (gate)
                    if (slots.TryGetValue(functions.Slot, out var soundState))
                    {
                        // Copies F5–F8 from the message's indexer.
                        for (var function = 5; function <= 8; function++)
                            soundState.Functions[function] = functions[function];
                        EmitState(soundState, "", locomotiveContext);
                    }
                break;
            case UhlenbrockFunctions9To12Message functions:
                lock (gate)
                    if (slots.TryGetValue(functions.Slot, out var additionalState))
                    {
                        for (var function = 9; function <= 12; function++)
                            additionalState.Functions[function] = functions[function];
                        EmitState(additionalState, "", locomotiveContext);
                    }
                break;
            case UhlenbrockSpecialFunctionsMessage functions:
                lock (gate)
                    if (slots.TryGetValue(functions.Slot, out var specialState))
                    {
                        // Only the function numbers this message carries are updated.
                        foreach (var function in functions.FunctionNumbers)
                            specialState.Functions[function] = functions[function];
                        EmitState(specialState, "", locomotiveContext);
                    }
                break;
            case SwitchReportMessage report:
                ApplySwitchReport(report);
                break;
            case SystemLocoNetMessage system:
                // The raw protocol state goes to diagnostics. Anything outside the four mapped
                // values is reported as Unknown.
                diagnostics.ProtocolState = system.State.ToString();
                PublishSystem(system.State switch
                {
                    LocoNetSystemState.TrackPowerOn => DigitalSystemState.DigitalSystemTrackPowerOn,
                    LocoNetSystemState.TrackPowerOff => DigitalSystemState.DigitalSystemTrackPowerOff,
                    LocoNetSystemState.EmergencyIdle => DigitalSystemState.DigitalSystemEmergencyIdle,
                    LocoNetSystemState.Busy => DigitalSystemState.DigitalSystemBusy,
                    _ => DigitalSystemState.Unknown
                }, "", systemContext);
                break;
        }
    }

    /// <summary>
    /// Binds slot data to the first locomotive with the same digital address and decodes its speed
    /// and functions. For example, DirectionFunctions 0x31 means reverse (0x20), F0 on (0x10) and
    /// F1 on (0x01), and SoundFunctions 0x03 turns F5 and F6 on. Speed 1 marks an emergency stop.
    /// </summary>
    private void ApplySlot(SlotDataMessage data)
    {
        List<TaskCompletionSource<SlotDataMessage>>? completed = null;
        lock (gate)
        {
            var state = locomotives.Values.FirstOrDefault(value => value.Definition.DigitalAddress == data.Address);
            if (state is not null)
            {
                // The old slot index entry is removed when the locomotive moves to another slot,
                // so slots never maps two numbers to one locomotive.
                if (state.Slot is { } old && old != data.Slot)
                    slots.Remove(old);
                state.Slot = data.Slot;
                slots[data.Slot] = state;
                state.Speed = data.Speed;
                state.Emergency = data.Speed == 1;
                state.Forward = (data.DirectionFunctions & 0x20) == 0;
                state.Functions[0] = (data.DirectionFunctions & 0x10) != 0;
                for (var i = 1; i <= 4; i++)
                    state.Functions[i] = (data.DirectionFunctions & (1 << (i - 1))) != 0;
                for (var i = 5; i <= 8; i++)
                    state.Functions[i] = (data.SoundFunctions & (1 << (i - 5))) != 0;
            }
            // Waiters are released even when no locomotive matches the address.
            if (slotWaiters.Remove(data.Address, out var waiters))
                completed = waiters;
            // Reports the total slot count and, separately, how many lie in 1..119.
            diagnostics.Slots(slots.Count, slots.Keys.Count(slot => slot > 0 && slot < 120), 0);
        }
        // Waiters are completed after the lock is released.
        if (completed is not null)
            foreach (var waiter in completed)
                waiter.TrySetResult(data);
    }

    /// <summary>
    /// Updates every accessory that has an output at the reported address. Its state becomes the
    /// first mapping whose outputs all match recorded directions, or "unknown". For example, a
    /// mapping needing 10 closed and 11 thrown stays unmatched until both addresses have been
    /// recorded. The revision increases even if the state did not change.
    /// </summary>
    private void ApplySwitchReport(SwitchReportMessage report)
    {
        lock (gate)
        {
            foreach (var state in accessories.Values.Where(value => value.Definition.StateMappings.SelectMany(mapping => mapping.OutputCommands).Any(output => output.Address == report.Address)))
            {
                state.Outputs[report.Address] = report.ClosedOrHigh;
                var mapping = state.Definition.StateMappings.FirstOrDefault(mapping => mapping.OutputCommands.All(output => state.Outputs.TryGetValue(output.Address, out var value) && value == output.Closed));
                state.State = mapping?.State ?? "unknown";
                state.Revision++;
                Publish(new AdapterMessage { AccessoryStateChanged = AccessoryObservation(state, "", accessoryContext) });
            }
        }
    }

    /// <summary>
    /// Maps 0..1 onto the LocoNet speed byte. Zero or less gives 0, and values above 1 clamp to
    /// 127.
    /// </summary>
    private static byte NormalizedSpeed(double value)
    {
        // Reserve the dedicated LocoNet stop/emergency speed-byte controls
        // separately; ordinary moving speeds occupy 2..127.
        if (value <= 0)
            return 0;
        // For example, 0.5 gives 2 + Round(62.5) = 2 + 62 = 64 with Math.Round's
        // round-half-to-even default, 1.0 gives 127, and 0.001 gives 2.
        return (byte)Math.Clamp(2 + (int)Math.Round(value * 125), 2, 127);
    }

    /// <summary>
    /// Converts the raw speed back with (speed − 1) / 126: 127 gives 1.0 and 64 gives 0.5, while 0
    /// and 1 give 0. Every call increments the locomotive's revision, snapshots included. Only
    /// function numbers in the definition are exported.
    /// </summary>
    private LocomotiveObservation Observation(LocomotiveState state, string commandId, string context)
    {
        var observation = new LocomotiveObservation
        {
            LocomotiveId = state.Id.ToString(),
            Speed = state.Speed <= 1 ? 0 : (state.Speed - 1) / 126.0,
            Direction = state.Forward ? LocomotiveDirection.Forward : LocomotiveDirection.Reverse,
            EmergencyStopped = state.Emergency,
            Revision = ++state.Revision,
            CommandId = commandId,
            ContextId = context
        };
        foreach (var function in state.Definition.FunctionNumbers)
            observation.Functions[function] = state.Functions[function];
        return observation;
    }

    /// <summary>
    /// Shared by command results and unsolicited frames. The latter pass an empty command id.
    /// </summary>
    private void EmitState(LocomotiveState state, string commandId, string context)
        => Publish(new AdapterMessage { LocomotiveStateChanged = Observation(state, commandId, context) });

    /// <summary>
    /// Unlike Observation, this does not change the revision. Callers increment it first when the
    /// state changed.
    /// </summary>
    private AccessoryObservation AccessoryObservation(AccessoryState state, string commandId, string context)
        => new()
        {
            AccessoryId = state.Id.ToString(),
            ObservedState = state.State,
            CommandId = commandId,
            ContextId = context,
            Revision = state.Revision,
            TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
            ObservationSource = "loconet"
        };

    private void PublishAccessoryFailure(AccessoryCommand command, string reason)
        => Publish(new AdapterMessage
        {
            AccessoryCommandFailed = new AccessoryCommandFailed
            {
                AccessoryId = command.AccessoryId,
                CommandId = command.CommandId,
                ContextId = command.ContextId,
                Reason = reason
            }
        });

    /// <summary>
    /// The revision uses Interlocked because this runs both inside and outside gate.
    /// </summary>
    private void PublishSystem(DigitalSystemState state, string commandId, string context)
        => Publish(new AdapterMessage
        {
            DigitalSystemStateChanged = new DigitalSystemObservation
            {
                State = state,
                CommandId = commandId,
                ContextId = context,
                Revision = Interlocked.Increment(ref systemRevision),
                TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds()
            }
        });

    /// <summary>
    /// Stamps every message with protocol version 1. The destination is read under gate and invoked
    /// after this method's lock is released, though callers already holding gate still invoke it
    /// under their lock.
    /// </summary>
    private void Publish(AdapterMessage message)
    {
        message.ProtocolVersion = 1;
        Action<AdapterMessage>? destination;
        lock (gate)
            destination = emit;
        destination?.Invoke(message);
    }

    /// <summary>
    /// Stores the stopping token for commands, then waits until the host stops. Cancellation ends
    /// the service.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        lifetime = stoppingToken;
        await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken);
    }

    /// <summary>
    /// Unsubscribes first so no event touches state whose semaphores are being disposed.
    /// </summary>
    public override void Dispose()
    {
        scheduler.MessageReceived -= OnMessage;
        scheduler.SessionChanged -= OnSessionChanged;
        foreach (var state in locomotives.Values) state.Commands.Dispose();
        foreach (var state in accessories.Values) state.Commands.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Speed is the raw LocoNet speed byte (0 stop, 1 emergency, 2..127 moving). Slot stays null
    /// until slot data for the address arrives.
    /// </summary>
    private sealed class LocomotiveState
    {
        public LocomotiveState(Guid id)
        {
            Id = id;
            Forward = true;
            Functions = new LocoNetFunctionState();
            Commands = new SemaphoreSlim(1, 1);
        }
        public Guid Id { get; }
        public LocomotiveDefinition Definition { get; set; } = null!;
        public byte? Slot { get; set; }
        public byte Speed { get; set; }
        public bool Forward { get; set; }
        public LocoNetFunctionState Functions { get; }
        public bool Emergency { get; set; }
        public long Revision { get; set; }
        public SemaphoreSlim Commands { get; }
    }

    /// <summary>
    /// Outputs maps each output address to the last known closed flag, either commanded or
    /// reported. State starts as "unknown".
    /// </summary>
    private sealed class AccessoryState
    {
        public AccessoryState(Guid id)
        {
            Id = id;
            Outputs = [];
            State = "unknown";
            Commands = new SemaphoreSlim(1, 1);
        }
        public Guid Id { get; }
        public AccessoryDefinition Definition { get; set; } = null!;
        public Dictionary<int, bool> Outputs { get; }
        public string State { get; set; }
        public long Revision { get; set; }
        public SemaphoreSlim Commands { get; }
    }
}
