/*
 * Base record holding a message's kind, data lines, error status and raw text.
 */
namespace PelroVik.Protocol.ECoS;

public abstract record ECoSMessage(
    ECoSMessageKind Kind,
    IReadOnlyList<ECoSDataLine> Data,
    ECoSError Error,
    string Raw);
