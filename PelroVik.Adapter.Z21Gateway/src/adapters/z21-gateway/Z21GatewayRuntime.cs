/*
 * Keeps an in-memory mirror of locomotive, accessory and digital-system state for a UDP gateway,
 * and connects a server-side adapter channel with gateway clients. Commands from the server arrive
 * through the three Handle overloads, which update the mirror, publish observations or failures
 * through the emit callback and raise Broadcast events carrying packets for clients. Client
 * packets arrive through ProcessClientPacket. It answers queries from the mirror, but it does not
 * change speed, direction, function, accessory or system state itself; it publishes External*
 * commands, and those fields change only when matching commands come back through Handle. Every
 * field is guarded by gate. A full-state or system-state request must come first, because it sets
 * the context id that every later command must carry.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelroVik.Adapter.Core;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Protocol.Z21;

namespace PelroVik.Adapter.Z21Gateway;

/// <summary>
/// Implements the locomotive, accessory and system command handler interfaces. The options supply
/// the listen endpoint and serial number, and the clock supplies every timestamp this class writes.
/// </summary>
public sealed class Z21GatewayRuntime(
    IOptions<Z21GatewayOptions> options,
    TimeProvider clock,
    ILogger<Z21GatewayRuntime> logger) :
    IAdapterCommandHandler,
    IAdapterAccessoryCommandHandler,
    IAdapterSystemCommandHandler
{
    /// <summary>
    /// Every mutable field below, including emit, is read or written only while holding this lock.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Holds every reconciled locomotive, keyed by id; entries survive reconciles, so speed,
    /// direction and revision persist across full-state requests.
    /// </summary>
    private readonly Dictionary<Guid, LocomotiveState> locomotives = [];
    /// <summary>
    /// Rebuilt on each full-state reconcile; it holds only DCC locomotives with an address in
    /// 1..9999 that no other locomotive shares.
    /// </summary>
    private readonly Dictionary<int, LocomotiveState> locomotivesByAddress = [];
    private readonly Dictionary<Guid, AccessoryState> accessories = [];
    /// <summary>
    /// Keyed by the zero-based function address (OutputCommand.Address - 1, kept only in 0..2047);
    /// an address claimed by two accessories is left out.
    /// </summary>
    private readonly Dictionary<int, AccessoryState> accessoriesByFunctionAddress = [];
    /// <summary>
    /// This set and the queue below form a bounded dedupe window of 4096 command ids, maintained by
    /// Remember.
    /// </summary>
    private readonly HashSet<string> processedLocomotiveCommands = [];
    private readonly Queue<string> processedLocomotiveOrder = [];
    private readonly HashSet<string> processedAccessoryCommands = [];
    private readonly Queue<string> processedAccessoryOrder = [];
    /// <summary>
    /// Unlike the other two, this set has no queue; it is cleared on each RequestDigitalSystemState
    /// instead.
    /// </summary>
    private readonly HashSet<string> processedSystemCommands = [];
    /// <summary>
    /// Null while no server is connected; Publish then drops messages silently.
    /// </summary>
    private Action<AdapterMessage>? emit;
    /// <summary>
    /// Starts empty. Every accepted command id must parse as a Guid, so no command can match the
    /// empty context: every non-request command is dropped until a full-state request sets it.
    /// </summary>
    private string locomotiveContext = "";
    private string accessoryContext = "";
    private string systemContext = "";
    private DigitalSystemState systemState = DigitalSystemState.DigitalSystemTrackPowerOff;
    /// <summary>
    /// Increments on every system observation, including plain state requests.
    /// </summary>
    private long systemRevision;

    /// <summary>
    /// Always raised after the lock is released, and after any adapter message produced by the same
    /// command.
    /// </summary>
    public event Action<Z21GatewayBroadcast>? Broadcast;

    public bool ServerConnected
    {
        get
        {
            lock (gate)
            {
                return emit is not null;
            }
        }
    }

    /// <summary>
    /// Stores the output before publishing, so the online observation goes to this new output.
    /// </summary>
    public void Connected(Action<AdapterMessage> output)
    {
        lock (gate)
        {
            emit = output;
        }
        Publish(new AdapterMessage
        {
            HardwareConnectionChanged = new HardwareConnectionObservation
            {
                Available = true,
                State = "online",
                Endpoint = $"{options.Value.ListenAddress}:{options.Value.Port}/udp",
                ProtocolVersion = "Z21 LAN 1.13",
                ApplicationVersion = FoundationVersions.Application,
                HardwareVersion = "network-only",
                TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
            },
        });
    }

    public void Disconnected()
    {
        lock (gate)
        {
            emit = null;
        }
    }

    /// <summary>
    /// Validates ids, then either adopts a new context with a snapshot, or applies one command to
    /// the mirror. Messages and broadcasts are collected inside the lock and sent after it is
    /// released, so handlers never run under gate. EmergencyStopAll is the exception, because it
    /// publishes while holding the lock.
    /// </summary>
    public void Handle(LocomotiveCommand command)
    {
        var broadcasts = new List<Z21GatewayBroadcast>();
        AdapterMessage? output = null;
        AdapterMessage? external = null;
        lock (gate)
        {
            // Commands with malformed ids are dropped without a failure message.
            if (!Guid.TryParse(command.CommandId, out _)
                || !Guid.TryParse(command.ContextId, out _))
                return;
            // Full-state requests bypass the dedupe window, so a repeated request id is still
            // answered. A request also updates the context and reconciles the mirror, and it
            // produces no client broadcast.
            if (command.Kind == LocomotiveCommandKind.RequestFullState)
            {
                locomotiveContext = command.ContextId;
                ReconcileLocomotives(command.Locomotives);
                var snapshot = new FullStateSnapshot
                {
                    CommandId = command.CommandId,
                    ContextId = locomotiveContext,
                };
                // Each Observation call raises that locomotive's revision, so every snapshot bumps
                // every revision by one.
                snapshot.Locomotives.AddRange(locomotives.Values.Select((state) => Observation(state, command.CommandId)));
                output = new AdapterMessage { FullStateSnapshot = snapshot };
            }
            else if (command.ContextId != locomotiveContext
                || !Remember(command.CommandId, processedLocomotiveCommands, processedLocomotiveOrder))
                return;
            else if (command.Kind == LocomotiveCommandKind.EmergencyStopAll)
            {
                // Reached only when the context matches and the id is new. Remember records the id
                // before validation, so even a command that later fails cannot be replayed in this
                // window. Every mirrored locomotive is stopped here, not only client-addressable
                // ones, and one observation per locomotive is published instead of a single
                // output.
                foreach (var state in locomotives.Values)
                {
                    state.Speed = 0;
                    state.Emergency = true;
                    Publish(ObservationMessage(state, command.CommandId));
                    broadcasts.Add(LocomotiveBroadcast(state));
                }
            }
            else if (!Guid.TryParse(command.LocomotiveId, out var id) || !locomotives.TryGetValue(id, out var state))
                output = LocomotiveFailure(command, "unknown_locomotive");
            else
            {
                // Each successful change sets an observation as output and queues a client
                // broadcast; failures leave the state untouched.
                switch (command.Kind)
                {
                    case LocomotiveCommandKind.SetLocomotiveSpeed:
                        // Accepts only finite values in [0, 1]. For example, 1.2 or NaN yields
                        // invalid_speed and no broadcast.
                        if (!double.IsFinite(command.NormalizedSpeed) || command.NormalizedSpeed < 0 || command.NormalizedSpeed > 1)
                        {
                            output = LocomotiveFailure(command, "invalid_speed");
                            break;
                        }
                        state.Speed = command.NormalizedSpeed;
                        // Any explicit speed clears the emergency flag, even a speed of 0.
                        state.Emergency = false;
                        output = ObservationMessage(state, command.CommandId);
                        broadcasts.Add(LocomotiveBroadcast(state));
                        break;
                    case LocomotiveCommandKind.SetLocomotiveDirection:
                        // DirectionUnknown, the default of an unset field, is rejected.
                        if (command.Direction is not (LocomotiveDirection.Forward or LocomotiveDirection.Reverse))
                        {
                            output = LocomotiveFailure(command, "invalid_direction");
                            break;
                        }
                        state.Direction = command.Direction;
                        output = ObservationMessage(state, command.CommandId);
                        broadcasts.Add(LocomotiveBroadcast(state));
                        // A client drive packet that reversed direction stored its speed here and
                        // asked only for the direction. Once the direction is applied, the held
                        // speed is sent back as a separate external speed command, and it is
                        // published after this observation.
                        if (state.PendingClientSpeed is { } deferredSpeed)
                        {
                            state.PendingClientSpeed = null;
                            external = ExternalLocomotive(state, LocomotiveCommandKind.SetLocomotiveSpeed, deferredSpeed);
                        }
                        break;
                    case LocomotiveCommandKind.SetLocomotiveFunction:
                        // Only function numbers listed in the current definition exist in
                        // Functions, so others fail instead of being created.
                        if (!state.Functions.ContainsKey(command.FunctionNumber))
                        {
                            output = LocomotiveFailure(command, "unknown_function");
                            break;
                        }
                        state.Functions[command.FunctionNumber] = command.FunctionOn;
                        output = ObservationMessage(state, command.CommandId);
                        broadcasts.Add(LocomotiveBroadcast(state));
                        break;
                    // Differs from the emergency stop below only in leaving Emergency false, which
                    // client packets report as a normal stop.
                    case LocomotiveCommandKind.StopLocomotive:
                        state.Speed = 0;
                        state.Emergency = false;
                        output = ObservationMessage(state, command.CommandId);
                        broadcasts.Add(LocomotiveBroadcast(state));
                        break;
                    case LocomotiveCommandKind.EmergencyStopLocomotive:
                        state.Speed = 0;
                        state.Emergency = true;
                        output = ObservationMessage(state, command.CommandId);
                        broadcasts.Add(LocomotiveBroadcast(state));
                        break;
                    // Answers without broadcasting, but still raises the revision.
                    case LocomotiveCommandKind.RequestLocomotiveState:
                        output = ObservationMessage(state, command.CommandId);
                        break;
                    default:
                        output = LocomotiveFailure(command, "unsupported_command");
                        break;
                }
            }
        }
        // Publishing order is observation first, then any deferred speed command, then client
        // broadcasts.
        if (output is not null) Publish(output);
        if (external is not null) Publish(external);
        foreach (var value in broadcasts) Broadcast?.Invoke(value);
    }

    /// <summary>
    /// Follows the same pattern as the locomotive handler: drop malformed ids, let the full-state
    /// request adopt the context, deduplicate everything else, then apply.
    /// </summary>
    public void Handle(AccessoryCommand command)
    {
        var broadcasts = new List<Z21GatewayBroadcast>();
        AdapterMessage? output = null;
        lock (gate)
        {
            if (!Guid.TryParse(command.CommandId, out _)
                || !Guid.TryParse(command.ContextId, out _))
                return;
            // Bypasses the dedupe window and reconciles the accessories; the snapshot raises every
            // accessory revision.
            if (command.Kind == AccessoryCommandKind.RequestAccessoryFullState)
            {
                accessoryContext = command.ContextId;
                ReconcileAccessories(command.Accessories);
                var snapshot = new AccessoryFullStateSnapshot
                {
                    CommandId = command.CommandId,
                    ContextId = accessoryContext,
                };
                snapshot.Accessories.AddRange(accessories.Values.Select((state) =>
                    AccessoryObservation(state, command.CommandId)));
                output = new AdapterMessage { AccessoryFullStateSnapshot = snapshot };
            }
            else if (command.ContextId != accessoryContext
                || !Remember(command.CommandId, processedAccessoryCommands, processedAccessoryOrder))
                return;
            else if (!Guid.TryParse(command.AccessoryId, out var id) || !accessories.TryGetValue(id, out var state))
                output = AccessoryFailure(command, "unknown_accessory");
            else if (command.Kind == AccessoryCommandKind.SetAccessoryState)
            {
                // Uses an ordinal match, so "Closed" does not match an allowed "closed" and fails
                // with invalid_state.
                if (!state.Definition.AllowedStates.Contains(command.TargetState, StringComparer.Ordinal))
                    output = AccessoryFailure(command, "invalid_state");
                else
                {
                    state.State = command.TargetState;
                    output = new AdapterMessage { AccessoryStateChanged = AccessoryObservation(state, command.CommandId) };
                    // The broadcasts come from the output commands mapped to the new state; a
                    // state with no mapping broadcasts nothing.
                    broadcasts.AddRange(AccessoryBroadcasts(state));
                }
            }
            else if (command.Kind == AccessoryCommandKind.RequestAccessoryState)
                output = new AdapterMessage { AccessoryStateChanged = AccessoryObservation(state, command.CommandId) };
            else
                output = AccessoryFailure(command, "unsupported_command");
        }
        if (output is not null) Publish(output);
        foreach (var value in broadcasts) Broadcast?.Invoke(value);
    }

    /// <summary>
    /// Unlike the other handlers, a state request here also produces an observation of the current
    /// state through the shared path below, rather than a snapshot.
    /// </summary>
    public void Handle(DigitalSystemCommand command)
    {
        var broadcasts = new List<Z21GatewayBroadcast>();
        AdapterMessage? output = null;
        lock (gate)
        {
            if (!Guid.TryParse(command.CommandId, out _) || !Guid.TryParse(command.ContextId, out _)) return;
            if (command.Kind == DigitalSystemCommandKind.RequestDigitalSystemState)
            {
                // A new system context resets deduplication completely. Within one context, every
                // command id is kept, with no bound.
                systemContext = command.ContextId;
                processedSystemCommands.Clear();
            }
            else if (command.ContextId != systemContext || !processedSystemCommands.Add(command.CommandId)) return;
            // Request kinds, and any kind not listed, keep the current state but still produce an
            // observation. Only non-request kinds, listed or not, also broadcast.
            systemState = command.Kind switch
            {
                DigitalSystemCommandKind.TrackPowerOn => DigitalSystemState.DigitalSystemTrackPowerOn,
                DigitalSystemCommandKind.TrackPowerOff => DigitalSystemState.DigitalSystemTrackPowerOff,
                DigitalSystemCommandKind.EmergencyIdle => DigitalSystemState.DigitalSystemEmergencyIdle,
                _ => systemState,
            };
            output = new AdapterMessage
            {
                DigitalSystemStateChanged = new DigitalSystemObservation
                {
                    State = systemState,
                    ContextId = systemContext,
                    CommandId = command.CommandId,
                    Revision = ++systemRevision,
                    TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
                },
            };
            // A state change is announced to clients twice: as a driving-state packet and as a
            // full system-state packet.
            if (command.Kind != DigitalSystemCommandKind.RequestDigitalSystemState)
            {
                broadcasts.Add(SystemDrivingBroadcast());
                broadcasts.Add(new Z21GatewayBroadcast(
                    Z21GatewayBroadcastKind.System, SystemStatePacket(), null));
            }
        }
        if (output is not null) Publish(output);
        foreach (var value in broadcasts) Broadcast?.Invoke(value);
    }

    /// <summary>
    /// Answers fixed queries directly and returns no packets for headers it does not handle. Each
    /// header check also requires an exact payload length, so a known header with an unexpected
    /// length is ignored.
    /// </summary>
    public Z21PacketHandling ProcessClientPacket(Z21Packet packet)
    {
        ArgumentNullException.ThrowIfNull(packet);
        lock (gate)
        {
            var data = packet.Payload.Span;
            if (packet.Header == Z21Headers.SerialNumber && data.Length == 0)
                return Z21PacketHandling.One(Z21ServerMessages.SerialNumber(options.Value.SerialNumber));
            if (packet.Header == Z21Headers.HardwareInfo && data.Length == 0)
                return Z21PacketHandling.One(Z21ServerMessages.HardwareInfo(
                    Z21HardwareType.Z21New,
                    new Z21FirmwareVersion(1, 43)));
            if (packet.Header == Z21Headers.Code && data.Length == 0)
                return Z21PacketHandling.One(Z21ServerMessages.Code(Z21LockCode.Unlocked));
            if (packet.Header == Z21Headers.SystemStateGetData && data.Length == 0)
                return Z21PacketHandling.One(SystemStatePacket());
            // Reads a big-endian address from two bytes: 0x00, 0x03 gives 3. Every address is
            // reported in DCC mode, and the set-mode requests below are accepted without a reply
            // or any change.
            if (packet.Header == Z21Headers.GetLocoMode && data.Length == 2)
                return Z21PacketHandling.One(Z21ServerMessages.LocomotiveMode(
                    data[0] << 8 | data[1], Z21DecoderMode.Dcc));
            if (packet.Header == Z21Headers.SetLocoMode && data.Length == 3)
                return Z21PacketHandling.Empty;
            if (packet.Header == Z21Headers.GetTurnoutMode && data.Length == 2)
                return Z21PacketHandling.One(Z21ServerMessages.TurnoutMode(
                    data[0] << 8 | data[1], Z21DecoderMode.Dcc));
            if (packet.Header == Z21Headers.SetTurnoutMode && data.Length == 3)
                return Z21PacketHandling.Empty;
            if (packet.Header != Z21Headers.XBus) return Z21PacketHandling.Empty;
            Z21XBusMessage xbus;
            // A decode failure is logged and swallowed, so one malformed datagram cannot stop
            // packet processing.
            try { xbus = Z21XBusMessage.Decode(data); }
            catch (Z21ProtocolException)
            {
                logger.LogWarning("Discarded Z21 X-BUS packet with invalid checksum or length");
                return Z21PacketHandling.Empty;
            }
            return ProcessXBus(xbus);
        }
    }

    /// <summary>
    /// Runs under gate, called from ProcessClientPacket. Checks run in order, and the first match
    /// wins. For header 0xE4, a high nibble of 0x10 means drive and 0xF8 means a single function;
    /// only after both are ruled out is the first byte tried as a function group code. Anything
    /// left over gets an unknown-command reply.
    /// </summary>
    private Z21PacketHandling ProcessXBus(Z21XBusMessage value)
    {
        ReadOnlySpan<byte> data = value.Data.Span;
        // This reply and the firmware reply below are fixed byte values.
        if (value.XHeader == 0x21 && data.SequenceEqual(new byte[] { 0x21 }))
            return Z21PacketHandling.One(Z21ServerMessages.XBusVersion(0x40, 0x12));
        if (value.XHeader == 0x21 && data.SequenceEqual(new byte[] { 0x24 }))
            return Z21PacketHandling.One(Z21ServerMessages.Status(CentralState()));
        if (value.XHeader == 0xF1 && data.SequenceEqual(new byte[] { 0x0A }))
            return Z21PacketHandling.One(Z21ServerMessages.FirmwareVersion(new Z21FirmwareVersion(1, 43)));
        // The second byte selects on (0x81) or off (0x80). The request goes to the server only;
        // the mirrored system state changes when the server sends the command back.
        if (value.XHeader == 0x21 && data.Length == 1 && data[0] is 0x80 or 0x81)
        {
            Publish(ExternalSystem(data[0] == 0x81
                ? DigitalSystemCommandKind.TrackPowerOn
                : DigitalSystemCommandKind.TrackPowerOff));
            return Z21PacketHandling.Empty;
        }
        // Publishes two requests, in order: the system goes to emergency idle, then every
        // locomotive gets an emergency stop.
        if (value.XHeader == 0x80 && data.Length == 0)
        {
            Publish(ExternalSystem(DigitalSystemCommandKind.EmergencyIdle));
            Publish(ExternalEmergencyStopAll());
            return Z21PacketHandling.Empty;
        }
        // Both replies carry the decoded address as the second argument, including the
        // unknown-command reply for an address the index does not hold.
        if (value.XHeader == 0xE3 && data.Length == 3 && data[0] == 0xF0)
        {
            var address = Z21Commands.DecodeLocomotiveAddress(data[1], data[2]);
            return locomotivesByAddress.TryGetValue(address, out var locomotive)
                ? Z21PacketHandling.One(LocomotivePacket(locomotive), address)
                : Z21PacketHandling.One(Z21ServerMessages.UnknownCommand(), address);
        }
        if (value.XHeader == 0xE4 && data.Length == 4 && (data[0] & 0xF0) == 0x10)
            return ProcessDrive(data);
        if (value.XHeader == 0xE4 && data.Length == 4 && data[0] == 0xF8)
            return ProcessFunction(data);
        if (value.XHeader == 0xE4 && data.Length == 4)
        {
            var groupCode = data[0];
            if (Z21FunctionCodec.Groups.Any((group) => group.Group == groupCode))
                return ProcessFunctionGroup(data);
        }
        // An unknown address is ignored without any reply.
        if (value.XHeader == 0x92 && data.Length == 2)
        {
            var address = Z21Commands.DecodeLocomotiveAddress(data[0], data[1]);
            if (locomotivesByAddress.TryGetValue(address, out var state))
                Publish(ExternalLocomotive(state, LocomotiveCommandKind.EmergencyStopLocomotive));
            return Z21PacketHandling.Empty;
        }
        // An unmapped function address is still answered, with an Unknown position, rather than an
        // unknown-command reply.
        if (value.XHeader == 0x43 && data.Length == 2)
        {
            var functionAddress = data[0] << 8 | data[1];
            if (!accessoriesByFunctionAddress.TryGetValue(functionAddress, out var accessory))
                return Z21PacketHandling.One(Z21ServerMessages.TurnoutInfo(functionAddress, Z21TurnoutPosition.Unknown));
            return Z21PacketHandling.One(TurnoutPacket(accessory, functionAddress));
        }
        if (value.XHeader == 0x53 && data.Length == 3)
            return ProcessTurnout(data);
        return Z21PacketHandling.One(Z21ServerMessages.UnknownCommand());
    }

    /// <summary>
    /// The low two bits of the first byte pick the step mode used to decode the speed byte. The
    /// value 1 has no case of its own, so it falls back to the mode from the locomotive definition.
    /// </summary>
    private Z21PacketHandling ProcessDrive(ReadOnlySpan<byte> data)
    {
        var address = Z21Commands.DecodeLocomotiveAddress(data[1], data[2]);
        if (!locomotivesByAddress.TryGetValue(address, out var state)) return Z21PacketHandling.Empty;
        var mode = (data[0] & 0b11) switch
        {
            0 => Z21SpeedStepMode.Dcc14,
            2 => Z21SpeedStepMode.Dcc28,
            3 => Z21SpeedStepMode.Dcc128,
            _ => SpeedMode(state.Definition),
        };
        var speed = Z21SpeedCodec.Decode(data[3], mode);
        // A decoded stop, emergency or normal, becomes a stop command, and the decoded direction
        // is then ignored.
        if (speed.StopKind == Z21StopKind.Emergency)
            Publish(ExternalLocomotive(state, LocomotiveCommandKind.EmergencyStopLocomotive));
        else if (speed.StopKind == Z21StopKind.Normal)
            Publish(ExternalLocomotive(state, LocomotiveCommandKind.StopLocomotive));
        else
        {
            var direction = speed.Direction == Z21Direction.Forward
                ? LocomotiveDirection.Forward
                : LocomotiveDirection.Reverse;
            // When the direction differs from the mirror, only the direction is requested and the
            // speed is parked. Handle sends the parked speed once a SetLocomotiveDirection
            // succeeds. A later same-direction packet sends its own speed but leaves the parked
            // value in place.
            if (direction != state.Direction)
            {
                state.PendingClientSpeed = speed.Normalized;
                Publish(ExternalLocomotive(state, LocomotiveCommandKind.SetLocomotiveDirection, direction: direction));
            }
            else
            {
                Publish(ExternalLocomotive(
                    state,
                    LocomotiveCommandKind.SetLocomotiveSpeed,
                    normalizedSpeed: speed.Normalized));
            }
        }
        return Z21PacketHandling.Empty;
    }

    /// <summary>
    /// The low six bits give the function number (0..63) and the top two bits the action. Example:
    /// 0x85 is function 5 with action 2, which toggles it against the mirrored value. Action 3
    /// resends the current value, and 0 and 1 set off and on.
    /// </summary>
    private Z21PacketHandling ProcessFunction(ReadOnlySpan<byte> data)
    {
        var address = Z21Commands.DecodeLocomotiveAddress(data[1], data[2]);
        if (!locomotivesByAddress.TryGetValue(address, out var state)) return Z21PacketHandling.Empty;
        var function = data[3] & 0b0011_1111;
        if (!state.Functions.ContainsKey(function)) return Z21PacketHandling.Empty;
        var functionOn = (data[3] >> 6) switch { 0 => false, 1 => true, 2 => !state.Functions[function], _ => state.Functions[function] };
        Publish(ExternalLocomotive(state, LocomotiveCommandKind.SetLocomotiveFunction, function: function, functionOn: functionOn));
        return Z21PacketHandling.Empty;
    }

    /// <summary>
    /// Single expects the codec to list the group code exactly once; the caller has already
    /// confirmed at least one. One external command is published for every defined function in the
    /// group, including functions whose bit matches the current value.
    /// </summary>
    private Z21PacketHandling ProcessFunctionGroup(ReadOnlySpan<byte> data)
    {
        var address = Z21Commands.DecodeLocomotiveAddress(data[1], data[2]);
        if (!locomotivesByAddress.TryGetValue(address, out var state)) return Z21PacketHandling.Empty;
        var groupCode = data[0];
        var group = Z21FunctionCodec.Groups.Single((item) => item.Group == groupCode);
        for (var function = group.FirstFunction; function <= group.LastFunction; function++)
        {
            if (!state.Functions.ContainsKey(function)) continue;
            // Group 0x20 stores function 0 at bit 4 and functions 1..4 at bits 0..3, so function 3
            // reads bit 2. Other groups count bits from their first function.
            var bit = group.Group == 0x20
                ? (function == 0 ? 4 : function - 1)
                : function - group.FirstFunction;
            Publish(ExternalLocomotive(state, LocomotiveCommandKind.SetLocomotiveFunction, function: function,
                functionOn: (data[3] & (1 << bit)) != 0));
        }
        return Z21PacketHandling.Empty;
    }

    /// <summary>
    /// Packets with bit 3 of the third byte clear are ignored; bit 0 selects the closed output.
    /// </summary>
    private Z21PacketHandling ProcessTurnout(ReadOnlySpan<byte> data)
    {
        var functionAddress = data[0] << 8 | data[1];
        if (!accessoriesByFunctionAddress.TryGetValue(functionAddress, out var state)) return Z21PacketHandling.Empty;
        if ((data[2] & 0b0000_1000) == 0) return Z21PacketHandling.Empty;
        var closed = (data[2] & 1) != 0;
        // Finds the states whose output command on this address has the requested closed value.
        // When several match, the ordinally smallest state name wins: with "b" and "a", "a" is
        // chosen.
        var mapping = state.Definition.StateMappings
            .Where((value) => value.OutputCommands.Any((command) => command.Address - 1 == functionAddress && command.Closed == closed))
            .OrderBy((value) => value.State, StringComparer.Ordinal)
            .FirstOrDefault();
        if (mapping is not null) Publish(ExternalAccessory(state, mapping.State));
        return Z21PacketHandling.Empty;
    }

    /// <summary>
    /// Replaces the locomotive set with the given definitions. A definition with an unparsable id
    /// is skipped, and any locomotive without a valid definition is removed. A kept locomotive
    /// keeps its speed, direction, emergency flag and revision, and gets a cloned definition.
    /// Listed functions keep their value or start off, and unlisted ones are dropped. If an id
    /// appears twice, the later definition wins.
    /// </summary>
    private void ReconcileLocomotives(IEnumerable<LocomotiveDefinition> definitions)
    {
        var present = new HashSet<Guid>();
        foreach (var definition in definitions)
            if (Guid.TryParse(definition.LocomotiveId, out var id))
            {
                present.Add(id);
                if (!locomotives.TryGetValue(id, out var state)) locomotives[id] = state = new LocomotiveState(id, definition.Clone());
                else state.Definition = definition.Clone();
                foreach (var function in definition.FunctionNumbers) state.Functions.TryAdd(function, false);
                foreach (var removed in state.Functions.Keys.Except(definition.FunctionNumbers).ToArray()) state.Functions.Remove(removed);
            }
        foreach (var removed in locomotives.Keys.Except(present).ToArray()) locomotives.Remove(removed);
        // The address index is rebuilt from scratch. If two locomotives share address 3, the error
        // is logged and neither can be reached by clients.
        locomotivesByAddress.Clear();
        foreach (var group in locomotives.Values.Where(IsLanAddressable).GroupBy((state) => state.Definition.DigitalAddress))
            if (group.Count() == 1) locomotivesByAddress[group.Key] = group.Single();
            else logger.LogError("Z21 gateway excludes conflicting locomotive address {Address}: {LocomotiveIds}", group.Key, string.Join(',', group.Select((state) => state.Id)));
    }

    /// <summary>
    /// Works like ReconcileLocomotives. A kept accessory keeps its current State, even when the new
    /// definition no longer allows it.
    /// </summary>
    private void ReconcileAccessories(IEnumerable<AccessoryDefinition> definitions)
    {
        var present = new HashSet<Guid>();
        foreach (var definition in definitions)
            if (Guid.TryParse(definition.AccessoryId, out var id))
            {
                present.Add(id);
                if (!accessories.TryGetValue(id, out var state))
                    accessories[id] = state = new AccessoryState(id, definition.Clone());
                else state.Definition = definition.Clone();
            }
        foreach (var removed in accessories.Keys.Except(present).ToArray()) accessories.Remove(removed);
        accessoriesByFunctionAddress.Clear();
        // Turns every output command into a zero-based address paired with its accessory.
        // Addresses outside 0..2047 (configured 0, or above 2048) are dropped. Distinct stops one
        // accessory that uses the same address in several mappings from counting as a conflict
        // with itself.
        var groups = accessories.Values.SelectMany((state) => state.Definition.StateMappings
            .SelectMany((mapping) => mapping.OutputCommands)
            .Select((command) => (Address: command.Address - 1, State: state)))
            .Where((item) => item.Address is >= 0 and <= 2047)
            .Distinct()
            .GroupBy((item) => item.Address);
        foreach (var group in groups)
        {
            var states = group.Select((item) => item.State).Distinct().ToArray();
            if (states.Length == 1) accessoriesByFunctionAddress[group.Key] = states[0];
            else logger.LogError("Z21 gateway excludes conflicting accessory function address {Address}: {AccessoryIds}", group.Key, string.Join(',', states.Select((state) => state.Id)));
        }
    }

    /// <summary>
    /// Matches the protocol name case-insensitively, so "DCC" is accepted too.
    /// </summary>
    private static bool IsLanAddressable(LocomotiveState state) => state.Definition.DecoderProtocol.Equals("dcc", StringComparison.OrdinalIgnoreCase)
        && state.Definition.DigitalAddress is >= 1 and <= 9999;

    /// <summary>
    /// Every call increments the locomotive's revision, including snapshots and state requests.
    /// Every function is reported with the confidence "observed".
    /// </summary>
    private LocomotiveObservation Observation(LocomotiveState state, string commandId)
    {
        var value = new LocomotiveObservation
        {
            LocomotiveId = state.Id.ToString(),
            Speed = state.Speed,
            Direction = state.Direction,
            EmergencyStopped = state.Emergency,
            Revision = ++state.Revision,
            CommandId = commandId,
            ContextId = locomotiveContext,
        };
        foreach (var (function, functionOn) in state.Functions)
        {
            value.Functions[function] = functionOn;
            value.FunctionConfidence[function] = "observed";
        }
        return value;
    }

    private AdapterMessage ObservationMessage(LocomotiveState state, string commandId) =>
        new() { LocomotiveStateChanged = Observation(state, commandId) };

    private AccessoryObservation AccessoryObservation(AccessoryState state, string commandId) => new()
    {
        AccessoryId = state.Id.ToString(),
        ObservedState = state.State,
        Revision = ++state.Revision,
        ContextId = accessoryContext,
        CommandId = commandId,
        TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
        ObservationSource = "z21",
    };

    /// <summary>
    /// The broadcast is tagged with the locomotive's digital address, alongside the same info
    /// packet that a client query receives.
    /// </summary>
    private Z21GatewayBroadcast LocomotiveBroadcast(LocomotiveState state) => new(
        Z21GatewayBroadcastKind.Locomotive, LocomotivePacket(state), state.Definition.DigitalAddress);

    private Z21Packet LocomotivePacket(LocomotiveState state) => Z21ServerMessages.LocomotiveInfo(
        state.Definition.DigitalAddress,
        SpeedMode(state.Definition),
        state.Direction == LocomotiveDirection.Forward ? Z21Direction.Forward : Z21Direction.Reverse,
        state.Speed,
        state.Emergency ? Z21StopKind.Emergency : state.Speed == 0 ? Z21StopKind.Normal : Z21StopKind.None,
        state.Functions);

    /// <summary>
    /// A lazy iterator, enumerated by AddRange while the lock is still held. Only output addresses
    /// 1..2048 are sent, converted to zero-based, with closed mapped to Output2. A state with no
    /// mapping, such as the initial "unknown", yields nothing.
    /// </summary>
    private IEnumerable<Z21GatewayBroadcast> AccessoryBroadcasts(AccessoryState state)
    {
        var mapping = state.Definition.StateMappings.FirstOrDefault((value) => value.State == state.State);
        if (mapping is null) yield break;
        foreach (var command in mapping.OutputCommands.Where((value) => value.Address is >= 1 and <= 2048))
            yield return new Z21GatewayBroadcast(
                Z21GatewayBroadcastKind.Accessory,
                Z21ServerMessages.TurnoutInfo(command.Address - 1,
                    command.Closed ? Z21TurnoutPosition.Output2 : Z21TurnoutPosition.Output1),
                null);
    }

    /// <summary>
    /// Reports the output of the current state's mapping at this address. Unknown is reported when
    /// the state has no mapping or the mapping has no command at the address.
    /// </summary>
    private Z21Packet TurnoutPacket(AccessoryState state, int address) => Z21ServerMessages.TurnoutInfo(address,
        state.Definition.StateMappings.FirstOrDefault((mapping) => mapping.State == state.State)
            ?.OutputCommands.FirstOrDefault((command) => command.Address - 1 == address)?.Closed switch
        {
            true => Z21TurnoutPosition.Output2,
            false => Z21TurnoutPosition.Output1,
            null => Z21TurnoutPosition.Unknown,
        });

    /// <summary>
    /// Every state other than power-on and emergency idle, including short circuit and programming
    /// mode, is broadcast as track power off.
    /// </summary>
    private Z21GatewayBroadcast SystemDrivingBroadcast() => systemState switch
    {
        DigitalSystemState.DigitalSystemTrackPowerOn => new Z21GatewayBroadcast(
            Z21GatewayBroadcastKind.Driving, Z21ServerMessages.TrackPower(true), null),
        DigitalSystemState.DigitalSystemEmergencyIdle => new Z21GatewayBroadcast(
            Z21GatewayBroadcastKind.Driving, Z21ServerMessages.EmergencyStop(), null),
        _ => new Z21GatewayBroadcast(
            Z21GatewayBroadcastKind.Driving, Z21ServerMessages.TrackPower(false), null),
    };

    /// <summary>
    /// Advertises a fixed set of capabilities and passes zero for the remaining numeric fields.
    /// </summary>
    private Z21Packet SystemStatePacket() => Z21ServerMessages.SystemState(
        CentralState(),
        Z21DeviceCapabilities.Dcc | Z21DeviceCapabilities.LocomotiveCommands | Z21DeviceCapabilities.AccessoryCommands,
        0, 0, 0, 0, 0);

    private Z21CentralState CentralState() => systemState switch
    {
        DigitalSystemState.DigitalSystemTrackPowerOn => Z21CentralState.None,
        DigitalSystemState.DigitalSystemEmergencyIdle => Z21CentralState.EmergencyStop,
        DigitalSystemState.DigitalSystemShortCircuit => Z21CentralState.ShortCircuit,
        DigitalSystemState.DigitalSystemProgrammingMode => Z21CentralState.ProgrammingMode,
        _ => Z21CentralState.TrackVoltageOff,
    };

    /// <summary>
    /// Each external command gets a fresh command id and the current locomotive context. When the
    /// server echoes one back, Handle therefore accepts it as new and in context. Fields that a
    /// kind does not use keep their defaults.
    /// </summary>
    private AdapterMessage ExternalLocomotive(
        LocomotiveState state, LocomotiveCommandKind kind, double normalizedSpeed = 0,
        LocomotiveDirection direction = LocomotiveDirection.DirectionUnknown, int function = 0, bool functionOn = false) => new()
    {
        ExternalLocomotiveCommand = new LocomotiveCommand
        {
            CommandId = Guid.NewGuid().ToString(),
            ContextId = locomotiveContext,
            LocomotiveId = state.Id.ToString(),
            Kind = kind,
            NormalizedSpeed = normalizedSpeed,
            Direction = direction,
            FunctionNumber = function,
            FunctionOn = functionOn,
            TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
        },
    };

    private AdapterMessage ExternalEmergencyStopAll() => new()
    {
        ExternalLocomotiveCommand = new LocomotiveCommand
        {
            CommandId = Guid.NewGuid().ToString(),
            ContextId = locomotiveContext,
            Kind = LocomotiveCommandKind.EmergencyStopAll,
            TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
        },
    };

    private AdapterMessage ExternalAccessory(AccessoryState state, string target) => new()
    {
        ExternalAccessoryCommand = new AccessoryCommand
        {
            CommandId = Guid.NewGuid().ToString(),
            ContextId = accessoryContext,
            AccessoryId = state.Id.ToString(),
            Kind = AccessoryCommandKind.SetAccessoryState,
            TargetState = target,
            TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
        },
    };

    private AdapterMessage ExternalSystem(DigitalSystemCommandKind kind) => new()
    {
        ExternalDigitalSystemCommand = new DigitalSystemCommand
        {
            CommandId = Guid.NewGuid().ToString(),
            ContextId = systemContext,
            Kind = kind,
            TimestampUnixMs = clock.GetUtcNow().ToUnixTimeMilliseconds(),
        },
    };

    /// <summary>
    /// Echoes the raw ids from the command, so the failure can be matched to it even when the
    /// locomotive id did not parse.
    /// </summary>
    private static AdapterMessage LocomotiveFailure(LocomotiveCommand command, string reason) =>
        new()
        {
            LocomotiveCommandFailed = new LocomotiveCommandFailed
            {
                LocomotiveId = command.LocomotiveId,
                CommandId = command.CommandId,
                ContextId = command.ContextId,
                Reason = reason,
            },
        };

    private static AdapterMessage AccessoryFailure(AccessoryCommand command, string reason) =>
        new() { AccessoryCommandFailed = new AccessoryCommandFailed
        {
            AccessoryId = command.AccessoryId,
            CommandId = command.CommandId,
            ContextId = command.ContextId,
            Reason = reason,
        } };

    /// <summary>
    /// Stamps protocol version 1 on every outgoing message. Emit is copied under the lock, so a
    /// concurrent Disconnected cannot clear it between the null check and the call.
    /// </summary>
    private void Publish(AdapterMessage message)
    {
        message.ProtocolVersion = 1;
        Action<AdapterMessage>? current;
        lock (gate) current = emit;
        current?.Invoke(message);
    }

    /// <summary>
    /// Returns false for an id already in the window and leaves the queue untouched. Eviction is
    /// first-in, first-out: the 4097th new id evicts the first, which would then be accepted again.
    /// </summary>
    private static bool Remember(string id, HashSet<string> values, Queue<string> order)
    {
        if (!values.Add(id)) return false;
        order.Enqueue(id);
        if (order.Count > 4096) values.Remove(order.Dequeue());
        return true;
    }

    /// <summary>
    /// Any step count other than 14 or 28, including 0 or an unset value, maps to 128-step mode.
    /// </summary>
    private static Z21SpeedStepMode SpeedMode(LocomotiveDefinition definition) => definition.SpeedSteps switch
    {
        14 => Z21SpeedStepMode.Dcc14,
        28 => Z21SpeedStepMode.Dcc28,
        _ => Z21SpeedStepMode.Dcc128,
    };

    /// <summary>
    /// Mutable locomotive mirror, changed only under gate. A new entry starts forward, stopped,
    /// without emergency, at revision 0 and with no parked client speed.
    /// </summary>
    private sealed class LocomotiveState(Guid id, LocomotiveDefinition definition)
    {
        public Guid Id { get; } = id;
        public double Speed;
        public LocomotiveDirection Direction = LocomotiveDirection.Forward;
        public bool Emergency;
        public long Revision;
        public double? PendingClientSpeed;
        public LocomotiveDefinition Definition { get; set; } = definition;
        public Dictionary<int, bool> Functions { get; } = [];
    }

    /// <summary>
    /// A new accessory reports the state "unknown" until a SetAccessoryState succeeds.
    /// </summary>
    private sealed class AccessoryState(Guid id, AccessoryDefinition definition)
    {
        public Guid Id { get; } = id;
        public string State = "unknown";
        public long Revision;
        public AccessoryDefinition Definition { get; set; } = definition;
    }
}
