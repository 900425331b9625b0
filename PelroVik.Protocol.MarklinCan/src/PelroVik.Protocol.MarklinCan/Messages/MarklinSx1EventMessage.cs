/*
 * Defines four message records that give the MarklinCanMessage base a command, a priority and a
 * payload encoder, passing IsResponse and MessageHash through to it. Three encoders check the
 * length of a stored byte array and return a new copy of it; the ping encoder builds its bytes
 * from its fields.
 */
namespace PelroVik.Protocol.MarklinCan;

public sealed record MarklinSx1EventMessage(
    byte[] EventData,
    bool IsResponse = false,
    ushort MessageHash = 0) : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command => MarklinCanCommand.Sx1Event;
    public override MarklinCanPriority Priority => MarklinCanPriority.Feedback;

    protected override byte[] EncodePayload()
    {
        // Only 5 or 6 bytes pass; a null array also fails this pattern and throws.
        if (EventData is not { Length: 5 or 6 })
        {
            throw new MarklinCanProtocolException("Invalid SX1 event payload.");
        }

        // The spread builds a new array, so later changes to EventData do not reach the encoded
        // payload.
        return [.. EventData];
    }
}

public sealed record MarklinPingMessage(
    uint? DeviceUid = null,
    ushort? SoftwareVersion = null,
    ushort? DeviceType = null,
    bool IsResponse = false,
    ushort MessageHash = 0) : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command => MarklinCanCommand.Ping;
    public override MarklinCanPriority Priority => MarklinCanPriority.Normal;

    protected override byte[] EncodePayload()
    {
        // Without a UID the payload is empty, and any version or type that was set is dropped.
        if (DeviceUid is null)
        {
            return [];
        }

        // The UID goes in bytes 0–3, the version in 4–5 and the type in 6–7; a missing version or
        // type is written as zero.
        var result = new byte[8];
        MarklinCanBinary.WriteUInt32(result, DeviceUid.Value);
        MarklinCanBinary.WriteUInt16(result.AsSpan(4), SoftwareVersion ?? 0);
        MarklinCanBinary.WriteUInt16(result.AsSpan(6), DeviceType ?? 0);

        return result;
    }
}

public sealed record MarklinStatusDataMessage(
    byte[] StatusData,
    bool IsResponse = false,
    ushort MessageHash = 0) : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command => MarklinCanCommand.StatusData;
    public override MarklinCanPriority Priority => MarklinCanPriority.Normal;
    /// <summary>
    /// A 6-byte payload gives the UID from bytes 0–3, Index from byte 4 and PacketCount from byte
    /// 5; a 5-byte payload has no count, and other lengths give null for all three.
    /// </summary>
    public uint? DeviceUid => StatusData.Length is 5 or 6
        ? MarklinCanBinary.ReadUInt32(StatusData)
        : null;

    public byte? Index => StatusData.Length is 5 or 6
        ? StatusData[4]
        : null;

    public byte? PacketCount => StatusData.Length == 6 ? StatusData[5] : null;
    /// <summary>
    /// Only full 8-byte fragments have a sequence, which is taken from the message hash rather than
    /// the data.
    /// </summary>
    public int? Sequence => StatusData.Length == 8
        ? MarklinCanHash.DecodeSequence(MessageHash)
        : null;

    protected override byte[] EncodePayload()
    {
        // Any length from 0 to 8 is accepted.
        if (StatusData.Length > 8)
        {
            throw new MarklinCanProtocolException("Status data exceeds eight bytes.");
        }

        return [.. StatusData];
    }
}

public sealed record MarklinConfigDataRequestMessage(
    byte[] RequestData,
    bool IsResponse = false,
    ushort MessageHash = 0) : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command => MarklinCanCommand.ConfigDataRequest;
    public override MarklinCanPriority Priority => MarklinCanPriority.Stream;
    /// <summary>
    /// Trailing NUL padding is trimmed, so a short string padded to eight bytes reads back as its
    /// text.
    /// </summary>
    public string Text => System.Text.Encoding.ASCII.GetString(RequestData).TrimEnd('\0');

    protected override byte[] EncodePayload()
    {
        if (RequestData.Length != 8)
        {
            throw new MarklinCanProtocolException(
                "Config-data request fragments contain exactly eight bytes.");
        }

        return [.. RequestData];
    }
}
