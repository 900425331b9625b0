/*
 * Defines the accessory messages, a switch command and a raw configuration message, at normal
 * priority. Each record turns its fields into CAN payload bytes by overriding EncodePayload, and
 * passes the response flag and hash to the MarklinCanMessage base.
 */
namespace PelroVik.Protocol.MarklinCan;

public sealed record MarklinAccessorySwitchMessage(
    uint LocId,
    byte Position,
    byte Power,
    ushort? SwitchTime = null,
    bool IsResponse = false,
    ushort MessageHash = 0) : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command => MarklinCanCommand.AccessorySwitch;

    public override MarklinCanPriority Priority => MarklinCanPriority.Normal;

    protected override byte[] EncodePayload()
    {
        // Power must be in the range 0 to 31, so a value of 32 throws before any payload bytes are
        // built.
        if (Power > 31) {
            throw new ArgumentOutOfRangeException(nameof(Power));
        }

        // The payload is 6 bytes (4-byte LocId, Position, Power), and 8 bytes when SwitchTime is
        // set, which fills bytes 6 and 7.
        var result = new byte[SwitchTime is null ? 6 : 8];
        MarklinCanBinary.WriteUInt32(result, LocId);
        result[4] = Position;
        result[5] = Power;
        if (SwitchTime is not null) {
            MarklinCanBinary.WriteUInt16(result.AsSpan(6), SwitchTime.Value);
        }

        return result;
    }
}

public sealed record MarklinAccessoryConfigurationMessage(
    byte[] ConfigurationData,
    bool IsResponse = false,
    ushort MessageHash = 0) : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command => MarklinCanCommand.AccessoryConfiguration;

    public override MarklinCanPriority Priority => MarklinCanPriority.Normal;

    protected override byte[] EncodePayload()
    {
        if (ConfigurationData.Length > 8) {
            throw new MarklinCanProtocolException("Accessory configuration payload exceeds eight bytes.");
        }

        // The spread builds a new array, so the payload does not share storage with
        // ConfigurationData, and empty data gives an empty payload.
        return [.. ConfigurationData];
    }
}
