using System.Runtime.CompilerServices;

namespace PelroVik.Protocol.LocoNet;

/// <summary>
/// Represents the LocoNet request for the status of one slot.
/// </summary>
/// <param name="Value">The frame of the slot request message.</param>
/// <param name="Slot">The slot number to request.</param>
public sealed record SlotRequestMessage(LocoNetFrame Value, byte Slot) : LocoNetMessage(Value, LocoNetMessageCategory.Slots, $"Request slot {Slot}")
{
    /// <summary>
    /// Creates a slot request message.
    /// </summary>
    /// <param name="slot">The slot number to request.</param>
    public static SlotRequestMessage Create(byte slot)
    {
        const byte opcode = 0xBB;
        Span<byte> payload = stackalloc byte[2];
        // The slot is written unmasked; keep it below 0x80, since LocoNet data bytes carry seven
        // bits.
        payload[0] = slot;
        payload[1] = 0;

        return new SlotRequestMessage(LocoNetFrame.Create(opcode, payload), slot);
    }
}
