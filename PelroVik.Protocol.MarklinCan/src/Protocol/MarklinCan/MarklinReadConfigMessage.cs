/*
 * Encodes the payloads for reading and writing configuration variables. Both use the same address
 * layout: the loco ID in bytes 0–3, then a zero-based CV number in 10 bits with a 6-bit index
 * packed above it. A read adds an optional seventh byte, and a write always ends with a value byte
 * and a control byte.
 */
namespace PelroVik.Protocol.MarklinCan;

public sealed record MarklinReadConfigMessage(
    uint LocId,
    ushort CvNumber,
    byte CvIndex,
    byte? CountOrValue = null,
    bool IsResponse = false,
    bool Negative = false,
    ushort MessageHash = 0) : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command => MarklinCanCommand.ReadConfig;
    public override MarklinCanPriority Priority => MarklinCanPriority.Normal;

    protected override byte[] EncodePayload()
    {
        // CV 1 to 1024 fits the 10-bit zero-based field, and an index up to 63 fits the 6 bits
        // above it.
        if (CvNumber is < 1 or > 1024 || CvIndex > 63)
        {
            throw new ArgumentOutOfRangeException(nameof(CvNumber));
        }

        // Setting Negative drops the count/value byte, so the payload is 6 bytes even when
        // CountOrValue is present.
        var includeCountOrValue = CountOrValue is not null && !Negative;
        var payload = new byte[includeCountOrValue ? 7 : 6];
        MarklinCanBinary.WriteUInt32(payload, LocId);
        var storedCv = CvNumber - 1;
        // For example, CV 1000 with index 5 stores 999 (0x3E7), so byte 4 is (5<<2)|3 = 0x17 and
        // byte 5 is 0xE7.
        payload[4] = (byte)((CvIndex << 2) | ((storedCv >> 8) & 3));
        payload[5] = (byte)storedCv;

        if (includeCountOrValue)
        {
            payload[6] = CountOrValue!.Value;
        }
        return payload;
    }
}

public sealed record MarklinWriteConfigMessage(
    uint LocId,
    ushort CvNumber,
    byte CvIndex,
    byte Value,
    byte ControlOrResult,
    bool IsResponse = false,
    ushort MessageHash = 0) : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command => MarklinCanCommand.WriteConfig;
    public override MarklinCanPriority Priority => MarklinCanPriority.Normal;

    protected override byte[] EncodePayload()
    {
        if (CvNumber is < 1 or > 1024 || CvIndex > 63)
        {
            throw new ArgumentOutOfRangeException(nameof(CvNumber));
        }

        var payload = new byte[8];
        MarklinCanBinary.WriteUInt32(payload, LocId);
        var storedCv = CvNumber - 1;
        payload[4] = (byte)((CvIndex << 2) | ((storedCv >> 8) & 3));
        payload[5] = (byte)storedCv;
        payload[6] = Value;
        payload[7] = ControlOrResult;
        return payload;
    }
}
