/*
 * Records that carry LocoNet traffic as Z21 messages; each reports a fixed Header, and the packet
 * keeps both the raw frame and its parsed message.
 */
using PelroVik.Protocol.LocoNet;

namespace PelroVik.Protocol.Z21;

public sealed record Z21LocoNetPacket(Z21LocoNetDirection Direction, LocoNetFrame Frame, ILocoNetMessage Message) : IZ21Message
{
    /// <summary>
    /// Any direction other than the two named ones maps to 0xA2.
    /// </summary>
    public ushort Header => Direction switch
    {
        Z21LocoNetDirection.ReceivedByZ21 => 0xA0,
        Z21LocoNetDirection.TransmittedByZ21 => 0xA1,
        _ => 0xA2
    };
}

public sealed record Z21LocoNetDispatchResult(ushort LocomotiveAddress, byte Result) : IZ21Message
{
    public ushort Header => 0xA3;
}

public sealed record Z21LocoNetDetectorData(byte Type, ushort FeedbackAddress, byte[] Information) : IZ21Message
{
    public ushort Header => 0xA4;
}
