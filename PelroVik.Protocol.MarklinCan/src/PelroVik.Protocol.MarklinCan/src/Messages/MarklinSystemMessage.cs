/*
 * The payload is a 4-byte target UID and a subcommand byte, followed by up to three argument
 * bytes, so it is 5 to 8 bytes long. A longer Arguments array throws when encoding. The
 * two-argument constructor uses empty arguments.
 */
namespace PelroVik.Protocol.MarklinCan;

public sealed record MarklinSystemMessage(
    uint TargetUid,
    MarklinSystemSubcommand Subcommand,
    byte[] Arguments,
    bool IsResponse = false,
    ushort MessageHash = 0) : MarklinCanMessage(IsResponse, MessageHash)
{
    public MarklinSystemMessage(uint TargetUid, MarklinSystemSubcommand Subcommand) : this(TargetUid, Subcommand, []) { }

    public override MarklinCanCommand Command => MarklinCanCommand.System;

    /// <summary>
    /// Overload and any subcommand whose byte value is 0 to 2 get Critical, EmergencyStopLocomotive
    /// gets LocomotiveStop, and everything else gets Normal.
    /// </summary>
    public override MarklinCanPriority Priority =>
        Subcommand == MarklinSystemSubcommand.Overload || (byte)Subcommand <= 2
            ? MarklinCanPriority.Critical
            : (Subcommand == MarklinSystemSubcommand.EmergencyStopLocomotive
                ? MarklinCanPriority.LocomotiveStop
                : MarklinCanPriority.Normal);

    protected override byte[] EncodePayload()
    {
        if (Arguments.Length > 3)
        {
            throw new MarklinCanProtocolException("System command arguments exceed three bytes.");
        }

        var data = new byte[5 + Arguments.Length];
        MarklinCanBinary.WriteUInt32(data, TargetUid);
        data[4] = (byte)Subcommand;
        Arguments.CopyTo(data, 5);
        return data;
    }
}
