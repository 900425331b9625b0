using System.Runtime.CompilerServices;

namespace PelroVik.Protocol.LocoNet;

/// <summary>
/// Represents the direct LocoNet locomotive direction and function message.
/// </summary>
/// <param name="Value">The frame of the locomotive direction and function message.</param>
/// <param name="Slot">The slot number.</param>
/// <param name="DirectionFunctions">The raw bit-packed values of direction and F0 through F4.</param>
public sealed record LocomotiveDirectionFunctionsMessage(LocoNetFrame Value, byte Slot, byte DirectionFunctions) : LocoNetMessage(Value, LocoNetMessageCategory.Locomotive, $"Slot {Slot} direction/F0-F4: 0x{DirectionFunctions:X2}")
{
    /// <summary>
    /// Gets a value indicating whether the locomotive is driving forward.
    /// </summary>
    public bool Forward => (DirectionFunctions & 0x20) == 0;

    /// <summary>
    /// Gets a value indicating whether F0 is engaged.
    /// </summary>
    public bool Function0 => (DirectionFunctions & 0x10) != 0;

    /// <summary>
    /// Gets a value indicating whether F1 is engaged.
    /// </summary>
    public bool Function1 => (DirectionFunctions & 0x01) != 0;

    /// <summary>
    /// Gets a value indicating whether F2 is engaged.
    /// </summary>
    public bool Function2 => (DirectionFunctions & 0x02) != 0;

    /// <summary>
    /// Gets a value indicating whether F3 is engaged.
    /// </summary>
    public bool Function3 => (DirectionFunctions & 0x04) != 0;

    /// <summary>
    /// Gets a value indicating whether F4 is engaged.
    /// </summary>
    public bool Function4 => (DirectionFunctions & 0x08) != 0;

    /// <summary>
    /// Creates a locomotive direction and function message.
    /// </summary>
    /// <param name="slot">The slot number.</param>
    /// <param name="value">The raw bit-packed direction and function value.</param>
    public static LocomotiveDirectionFunctionsMessage Create(byte slot, byte value)
    {
        // Pass bits as built by LocoNetFunctionEncoder.EncodeTraditional: 0x20 for reverse, 0x10
        // for F0, and bits 0-3 for F1-F4.
        const byte opcode = 0xA1;
        Span<byte> payload = stackalloc byte[2];
        payload[0] = slot;
        // Only bits 0-5 carry direction and F0-F4. Masking keeps the data byte below 0x80, and the
        // record stores the same masked value so it agrees with the frame.
        payload[1] = (byte) (value & 0x3F);

        return new LocomotiveDirectionFunctionsMessage(LocoNetFrame.Create(opcode, payload), slot, (byte) (value & 0x3F));
    }
}
