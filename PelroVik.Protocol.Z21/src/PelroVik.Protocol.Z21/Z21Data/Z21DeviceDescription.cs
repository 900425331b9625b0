/*
 * Unlike the sibling records, this one takes its header as a constructor argument, so each
 * instance carries its own header.
 */
namespace PelroVik.Protocol.Z21;

public sealed record Z21DeviceDescription(UInt16 Header, string Name) : IZ21Message;
