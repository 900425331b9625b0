using System.Runtime.CompilerServices;

namespace PelroVik.Protocol.LocoNet;

/// <summary>
/// Represents the direct LocoNet locomotive speed message.
/// </summary>
/// <param name="Value">The frame of the locomotive speed message.</param>
/// <param name="Slot">The slot number.</param>
/// <param name="Speed">The raw DCC 128 speed value.</param>
public sealed record LocomotiveSpeedMessage(LocoNetFrame Value, byte Slot, byte Speed) : LocoNetMessage(Value, LocoNetMessageCategory.Locomotive, $"Slot {Slot} speed {Speed}")
{
    /// <summary>
    /// Gets a value indicating whether the locomotive is braking to an emergency stop.
    /// </summary>
    public bool EmergencyStop => Speed == 1;

    /// <summary>
    /// Gets the normalized speed between zero and one.
    /// </summary>
    public double NormalizedSpeed => Speed > 1 ? (Speed - 1d) / 126d : 0;

    /// <summary>
    /// Creates a locomotive speed message.
    /// </summary>
    /// <param name="slot">The slot number.</param>
    /// <param name="speed">The raw DCC 128 speed value.</param>
    public static LocomotiveSpeedMessage Create(byte slot, byte speed)
    {
        // NormalizedSpeed maps 2-127 onto the range up to 1, so speed 64 gives 0.5; value 1 is the
        // emergency stop and reads as 0.
        const byte opcode = 0xA0;
        Span<byte> payload = stackalloc byte[2];
        payload[0] = slot;
        // Clamping keeps the data byte below 0x80, so 200 becomes 127.
        payload[1] = (byte) Math.Clamp((int) speed, 0, 127);

        return new LocomotiveSpeedMessage(LocoNetFrame.Create(opcode, payload), slot, (byte) Math.Clamp((int) speed, 0, 127));
    }
}
