/*
 * Records for CV read results, R-Bus feedback and RailCom data, each reporting a fixed Header for
 * its Z21 message.
 */
namespace PelroVik.Protocol.Z21;

public sealed record Z21CvResult(int CvAddress, byte Value) : IZ21Message
{
    public ushort Header => 0x40;
}

/// <summary>
/// Shares header 0x40 with Z21CvResult, so Header alone does not tell success from failure; the
/// record type does.
/// </summary>
public sealed record Z21CvFailure(bool ShortCircuit) : IZ21Message
{
    public ushort Header => 0x40;
}

public sealed record Z21RBusFeedback(int GroupIndex, byte[] ModuleStates) : IZ21Message
{
    public ushort Header => 0x80;
}

public sealed record Z21RailComData(
    ushort LocomotiveAddress,
    uint ReceiveCounter,
    ushort ErrorCounter,
    byte Options,
    byte Speed,
    byte QualityOfService,
    byte[] Extensions) : IZ21Message
{
    public ushort Header => 0x88;
}
