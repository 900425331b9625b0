/*
 * Wraps a frame that Decode could not map; command, priority, response and hash all come from that
 * frame, and ToFrame returns it unchanged unless an override is given.
 */
namespace PelroVik.Protocol.MarklinCan;

public sealed record UnknownMarklinCanMessage(MarklinCanFrame Frame, string Reason) : MarklinCanMessage(Frame.Response, Frame.Hash)
{
    public override MarklinCanCommand Command => Frame.Command;

    public override MarklinCanPriority Priority => (MarklinCanPriority)Frame.Priority;

    public override MarklinCanFrame ToFrame(ushort? hash = null, bool? response = null) =>
        hash is null && response is null ? Frame : base.ToFrame(hash, response);

    protected override byte[] EncodePayload() => Frame.Data[..Frame.Dlc];
}
