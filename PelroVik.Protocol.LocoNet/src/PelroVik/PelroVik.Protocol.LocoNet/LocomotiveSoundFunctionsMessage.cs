using System.Runtime.CompilerServices;

namespace PelroVik.Protocol.LocoNet;

/// <summary>
/// Represents the direct LocoNet locomotive sound function message.
/// </summary>
/// <param name="Value">The frame of the locomotive sound function message.</param>
/// <param name="Slot">The slot number.</param>
/// <param name="SoundFunctions">The raw bit-packed values of F5 through F8.</param>
public sealed record LocomotiveSoundFunctionsMessage(LocoNetFrame Value, byte Slot, byte SoundFunctions) : LocoNetMessage(Value, LocoNetMessageCategory.Functions, $"Slot {Slot} F5-F8: 0x{SoundFunctions:X2}")
{
    /// <summary>
    /// Gets a value indicating whether the specified function F5 through F8 is engaged.
    /// </summary>
    public bool this[int function] => function is >= 5 and <= 8 && (SoundFunctions & (1 << function - 5)) != 0;

    /// <summary>
    /// Creates a locomotive sound function message.
    /// </summary>
    /// <param name="slot">The slot number.</param>
    /// <param name="value">The raw bit-packed F5 through F8 value.</param>
    public static LocomotiveSoundFunctionsMessage Create(byte slot, byte value)
    {
        const byte opcode = 0xA2;
        Span<byte> payload = stackalloc byte[2];
        payload[0] = slot;
        // Only F5-F8 in bits 0-3 are sent and higher bits are dropped, so 0xFF becomes 0x0F. The
        // record keeps the masked value so it agrees with the frame.
        payload[1] = (byte) (value & 0x0F);

        return new LocomotiveSoundFunctionsMessage(LocoNetFrame.Create(opcode, payload), slot, (byte) (value & 0x0F));
    }
}
