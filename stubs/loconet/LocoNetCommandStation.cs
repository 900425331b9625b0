// Stand-in for a LocoNet command station (an Intellibox-like slot server), for the LocoNet adapter's tests and for
// running the adapter on a machine without one. It answers what the adapter sends: OPC_LOCO_ADR with a slot read,
// the NULL slot move (acquire), slot data requests (slot 0 carries the track status), speed/direction/sound writes,
// OPC_GPON/GPOFF/IDLE, switch requests (with a long acknowledgement) and switch state requests. Like the LocoNet bus,
// it echoes every frame it receives before its answers. Frames are parsed and built with PelroVik.Protocol.LocoNet.
using PelroVik.Protocol.LocoNet;

namespace PelroVik.Stubs.LocoNet;

public sealed class LocoNetCommandStation
{
    private const int SlotCount = 120;
    private readonly object gate = new();
    private readonly LocoNetFrameParser parser = new();
    private readonly LocoNetMessageRegistry registry = new();
    private readonly Slot[] slots = [.. Enumerable.Range(0, SlotCount).Select(_ => new Slot())];
    private readonly Dictionary<int, byte> switches = [];

    public bool TrackPower { get; private set; } = true;
    public bool EmergencyStop { get; private set; }

    /// <summary>Every frame received from the interface, in order.</summary>
    public List<LocoNetFrame> Received { get; } = [];

    /// <summary>Feeds bytes from the interface; returns the bytes the bus sends back (echoes and answers).</summary>
    public byte[] Receive(ReadOnlySpan<byte> bytes)
    {
        lock (gate)
        {
            var output = new List<byte>();
            foreach (var frame in parser.Feed(bytes).Frames)
            {
                Received.Add(frame);
                output.AddRange(frame.Bytes.Span);
                foreach (var answer in Answer(frame)) output.AddRange(answer.Bytes.Span);
            }
            return [.. output];
        }
    }

    private IEnumerable<LocoNetFrame> Answer(LocoNetFrame frame)
    {
        switch (registry.Decode(frame))
        {
            case SystemLocoNetMessage { State: LocoNetSystemState.TrackPowerOn }:
                TrackPower = true; EmergencyStop = false; break;
            case SystemLocoNetMessage { State: LocoNetSystemState.TrackPowerOff }:
                TrackPower = false; break;
            case SystemLocoNetMessage { State: LocoNetSystemState.EmergencyIdle }:
                EmergencyStop = true; break;
            case LocomotiveAddressRequestMessage request:
                var index = Array.FindIndex(slots, 1, slot => slot.Status != 0 && slot.Address == request.Address);
                if (index < 0) index = Array.FindIndex(slots, 1, slot => slot.Status == 0);
                if (index < 0) { yield return Lack(frame.Opcode, 0); break; }
                if (slots[index].Status == 0) slots[index] = new Slot { Address = request.Address, Status = 0x13 };
                yield return SlotRead(index); break;
            case SlotMoveMessage { Kind: SlotMoveKind.Acquire } move when move.Source < SlotCount && slots[move.Source].Status != 0:
                slots[move.Source].Status |= 0x30;
                yield return SlotRead(move.Source); break;
            case SlotMoveMessage:
                yield return Lack(frame.Opcode, 0); break;
            case SlotRequestMessage request when request.Slot < SlotCount:
                yield return SlotRead(request.Slot); break;
            case LocomotiveSpeedMessage speed when speed.Slot < SlotCount:
                slots[speed.Slot].Speed = speed.Speed; break;
            case LocomotiveDirectionFunctionsMessage dirf when dirf.Slot < SlotCount:
                slots[dirf.Slot].DirectionFunctions = dirf.DirectionFunctions; break;
            case LocomotiveSoundFunctionsMessage sound when sound.Slot < SlotCount:
                slots[sound.Slot].Sound = sound.SoundFunctions; break;
            case SwitchRequestMessage request:
                switches[request.Address] = frame[2];
                yield return Lack(frame.Opcode, 0x7F); break;
            case SwitchStateRequestMessage request:
                yield return Lack(frame.Opcode, (byte)(switches.GetValueOrDefault(request.Address) & 0x30)); break;
        }
    }

    /// <summary>The slot holding <paramref name="address"/> (0 if none), its speed byte and its direction (DIRF 0x20 set is reverse).</summary>
    public (int Slot, byte Speed, bool InUse, bool Forward) Locomotive(int address)
    {
        lock (gate)
        {
            var index = Array.FindIndex(slots, 1, slot => slot.Status != 0 && slot.Address == address);
            return index < 0 ? (0, (byte)0, false, true) : (index, slots[index].Speed, (slots[index].Status & 0x30) == 0x30, (slots[index].DirectionFunctions & 0x20) == 0);
        }
    }

    private static LocoNetFrame Lack(byte opcode, byte code) => LocoNetFrame.Create(0xB4, (byte)(opcode & 0x7F), code);

    private LocoNetFrame SlotRead(int index)
    {
        var slot = slots[index];
        var track = (byte)((TrackPower ? 0x01 : 0) | (EmergencyStop ? 0 : 0x02) | 0x04);
        return LocoNetFrame.Create(0xE7, 0x0E, (byte)index, slot.Status, (byte)(slot.Address & 0x7F), slot.Speed,
            slot.DirectionFunctions, track, 0, (byte)((slot.Address >> 7) & 0x7F), slot.Sound, 0, 0);
    }

    private sealed class Slot
    {
        public int Address;
        public byte Status;
        public byte Speed;
        public byte DirectionFunctions;
        public byte Sound;
    }
}
