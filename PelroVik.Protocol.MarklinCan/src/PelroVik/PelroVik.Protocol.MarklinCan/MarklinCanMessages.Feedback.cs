/*
 * Defines the S88 feedback messages for polling and contact events, both at feedback priority. The
 * payload length of each one depends on which of its optional fields are set.
 */
namespace PelroVik.Protocol.MarklinCan;

public sealed record MarklinS88PollingMessage(
    uint DeviceUid,
    byte ModuleCount,
    byte? Module = null,
    ushort? State = null,
    bool IsResponse = false,
    ushort MessageHash = 0) : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command => MarklinCanCommand.S88Polling;

    public override MarklinCanPriority Priority => MarklinCanPriority.Feedback;

    protected override byte[] EncodePayload()
    {
        // Without State the payload is 5 bytes and ends in ModuleCount. With State it is 7 bytes:
        // byte 4 holds Module (0 if null) and bytes 5 and 6 hold State, so ModuleCount is not
        // written.
        var result = new byte[State is null ? 5 : 7];
        MarklinCanBinary.WriteUInt32(result, DeviceUid);
        if (State is null) {
            result[4] = ModuleCount;
        }
        else {
            result[4] = Module.GetValueOrDefault();
            MarklinCanBinary.WriteUInt16(result.AsSpan(5), State.Value);
        }

        return result;
    }
}

public sealed record MarklinS88EventMessage(
    ushort DeviceIdentifier,
    ushort ContactIdentifier,
    byte? Parameter = null,
    byte? OldState = null,
    byte? NewState = null,
    ushort? Time = null,
    bool IsResponse = false,
    ushort MessageHash = 0) : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command => MarklinCanCommand.S88Event;

    public override MarklinCanPriority Priority => MarklinCanPriority.Feedback;

    /// <summary>
    /// NewState takes precedence over Parameter, and when both are null the contact reads as
    /// unoccupied.
    /// </summary>
    public bool Occupied => (NewState ?? Parameter ?? 0) != 0;

    protected override byte[] EncodePayload()
    {
        // Time selects the 8-byte form (old state, new state, time) even when Parameter is set.
        // Otherwise the payload is 5 bytes ending in Parameter, or 4 bytes holding just the
        // identifiers.
        var length = Time is not null ? 8 : Parameter is null ? 4 : 5;
        var result = new byte[length];
        MarklinCanBinary.WriteUInt16(result, DeviceIdentifier);
        MarklinCanBinary.WriteUInt16(result.AsSpan(2), ContactIdentifier);
        if (Time is not null) {
            result[4] = OldState.GetValueOrDefault();
            result[5] = NewState.GetValueOrDefault();
            MarklinCanBinary.WriteUInt16(result.AsSpan(6), Time.Value);
        }
        else if (Parameter is not null) {
            result[4] = Parameter.Value;
        }

        return result;
    }
}
