/*
 * Keeps the raw discovery payload and exposes fields by its length. One byte holds only
 * RangeOrProtocol, five bytes hold a 4-byte Identity followed by that byte, and six bytes add
 * AskRatio. Lengths 2 to 4 yield null for all three. Encoding copies the array only for lengths 0,
 * 1, 5 or 6, and throws otherwise.
 */
namespace PelroVik.Protocol.MarklinCan;

public sealed record MarklinLocomotiveDiscoveryMessage(
    byte[] DiscoveryData,
    bool IsResponse = false,
    ushort MessageHash = 0) : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command => MarklinCanCommand.LocomotiveDiscovery;

    public override MarklinCanPriority Priority => MarklinCanPriority.Normal;

    public uint? Identity => DiscoveryData.Length >= 5 ? MarklinCanBinary.ReadUInt32(DiscoveryData) : null;

    public byte? RangeOrProtocol => DiscoveryData.Length switch
    {
        1 => DiscoveryData[0],
        >= 5 => DiscoveryData[4],
        _ => null
    };

    public byte? AskRatio => DiscoveryData.Length >= 6 ? DiscoveryData[5] : null;

    protected override byte[] EncodePayload() =>
        DiscoveryData is [] or [_] or [_, _, _, _, _] or [_, _, _, _, _, _]
            ? DiscoveryData.ToArray()
            : throw new MarklinCanProtocolException("Invalid locomotive discovery payload length.");
}
