/*
 * Base for every message: subclasses supply command, priority and payload, and ToFrame assembles a
 * frame in which non-null arguments override the stored hash and response flag.
 */
namespace PelroVik.Protocol.MarklinCan;

public abstract record MarklinCanMessage(bool Response = false, ushort Hash = 0)
{
    public abstract MarklinCanCommand Command { get; }

    public abstract MarklinCanPriority Priority { get; }

    public virtual MarklinCanFrame ToFrame(ushort? hash = null, bool? response = null) =>
        MarklinCanFrame.Create(Priority, Command, response ?? Response, hash ?? Hash, EncodePayload());

    protected abstract byte[] EncodePayload();
}
