namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// MfxBind request or response.
/// </summary>
/// <param name="MfxUid">MFX UID.</param>
/// <param name="Sid">Short identifier.</param>
/// <param name="IsResponse">Whether this is a response.</param>
/// <param name="MessageHash">16-bit transfer hash.</param>
public sealed record MarklinMfxBindMessage(
    uint MfxUid,
    ushort Sid,
    bool IsResponse = false,
    ushort MessageHash = 0)
    : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command =>
        MarklinCanCommand.MfxBind;

    public override MarklinCanPriority Priority =>
        MarklinCanPriority.Normal;

    protected override byte[] EncodePayload()
    {
        // Layout: UID in bytes 0 to 3, then Sid in bytes 4 and 5.
        byte[] payload = new byte[6];
        MarklinCanBinary.WriteUInt32(payload, MfxUid);
        MarklinCanBinary.WriteUInt16(
            payload.AsSpan(4),
            Sid);
        return payload;
    }
}

/// <summary>
/// MfxVerify request or response.
/// </summary>
/// <param name="MfxUid">MFX UID.</param>
/// <param name="Sid">Short identifier.</param>
/// <param name="AskRatio">Optional ask ratio.</param>
/// <param name="IsResponse">Whether this is a response.</param>
/// <param name="MessageHash">16-bit transfer hash.</param>
public sealed record MarklinMfxVerifyMessage(
    uint MfxUid,
    ushort Sid,
    byte? AskRatio = null,
    bool IsResponse = false,
    ushort MessageHash = 0)
    : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command =>
        MarklinCanCommand.MfxVerify;

    public override MarklinCanPriority Priority =>
        MarklinCanPriority.Normal;

    /// <summary>
    /// Only a response with a nonzero Sid counts as verified. A request is never verified, whatever
    /// its Sid.
    /// </summary>
    public bool Verified =>
        IsResponse && Sid != 0;

    protected override byte[] EncodePayload()
    {
        // Bytes 0 to 3 hold the UID and bytes 4 and 5 hold the Sid. The ask ratio adds a seventh
        // byte at index 6 only when it is present.
        byte[] payload = new byte[AskRatio is null ? 6 : 7];
        MarklinCanBinary.WriteUInt32(payload, MfxUid);
        MarklinCanBinary.WriteUInt16(
            payload.AsSpan(4),
            Sid);

        if (AskRatio is not null)
        {
            payload[6] = AskRatio.Value;
        }

        return payload;
    }
}

/// <summary>
/// MarklinCAN locomotive speed.
/// </summary>
/// <param name="LocId">Locomotive identifier.</param>
/// <param name="Speed">Speed value.</param>
/// <param name="IsResponse">Whether this is a response.</param>
/// <param name="MessageHash">16-bit transfer hash.</param>
public sealed record MarklinLocomotiveSpeedMessage(
    uint LocId,
    ushort? Speed = null,
    bool IsResponse = false,
    ushort MessageHash = 0)
    : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command =>
        MarklinCanCommand.LocomotiveSpeed;

    /// <summary>
    /// A zero speed takes the stop priority. A null speed is a query, and since null == 0 is false,
    /// it stays at Normal priority.
    /// </summary>
    public override MarklinCanPriority Priority =>
        Speed == 0
        ? MarklinCanPriority.LocomotiveStop
        : MarklinCanPriority.Normal;

    protected override byte[] EncodePayload()
    {
        // Valid speeds are 0 to 1023. A null Speed makes this comparison false, so a query passes
        // without a check.
        if (Speed > 1023)
        {
            throw new ArgumentOutOfRangeException(nameof(Speed));
        }

        // Without a speed the payload holds only the four-byte LocId. With a speed, two more bytes
        // carry the value at offsets 4 and 5.
        byte[] payload = new byte[
            Speed is null
            ? 4
            : 6];

        MarklinCanBinary.WriteUInt32(payload, LocId);

        if (Speed is not null)
        {
            MarklinCanBinary.WriteUInt16(
                payload.AsSpan(4),
                Speed.Value);
        }

        return payload;
    }
}

/// <summary>
/// MarklinCAN locomotive direction.
/// </summary>
/// <param name="LocId">Locomotive identifier.</param>
/// <param name="Direction">Locomotive direction.</param>
/// <param name="IsResponse">Whether this is a response.</param>
/// <param name="MessageHash">16-bit transfer hash.</param>
public sealed record MarklinLocomotiveDirectionMessage(
    uint LocId,
    MarklinLocomotiveDirection? Direction = null,
    bool IsResponse = false,
    ushort MessageHash = 0)
    : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command =>
        MarklinCanCommand.LocomotiveDirection;

    public override MarklinCanPriority Priority =>
        MarklinCanPriority.Normal;

    protected override byte[] EncodePayload()
    {
        // With no direction the payload is four bytes. Otherwise the enum value is cast to a
        // single byte at index 4.
        byte[] payload = new byte[
            Direction is null
            ? 4
            : 5];

        MarklinCanBinary.WriteUInt32(payload, LocId);

        if (Direction is not null)
        {
            payload[4] = (byte)Direction.Value;
        }

        return payload;
    }
}
