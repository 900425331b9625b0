/*
 * Builds the CAN payload for a locomotive function command or reply: the loco ID in bytes 0–3, the
 * function number in byte 4, then an optional one-byte value and an optional two-byte extended
 * value.
 */
namespace PelroVik.Protocol.MarklinCan;

public sealed record MarklinLocomotiveFunctionMessage(
    uint LocId,
    byte FunctionNumber,
    byte? Value = null,
    ushort? ExtendedValue = null,
    bool IsResponse = false,
    ushort MessageHash = 0) : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command => MarklinCanCommand.LocomotiveFunction;
    public override MarklinCanPriority Priority => MarklinCanPriority.Normal;

    public bool On => (Value ?? 0) > 0;

    protected override byte[] EncodePayload()
    {
        if (FunctionNumber > 31)
        {
            throw new ArgumentOutOfRangeException(nameof(FunctionNumber));
        }

        // Payload size depends on which optional fields are set: neither gives 5 bytes, only Value
        // gives 6, and ExtendedValue gives 8 even when Value is null, with byte 5 left at zero.
        var length = ExtendedValue is null ? Value is null ? 5 : 6 : 8;
        var payload = new byte[length];
        MarklinCanBinary.WriteUInt32(payload, LocId);
        payload[4] = FunctionNumber;

        if (Value is not null)
        {
            payload[5] = Value.Value;
        }

        if (ExtendedValue is not null)
        {
            MarklinCanBinary.WriteUInt16(payload.AsSpan(6), ExtendedValue.Value);
        }

        return payload;
    }
}
