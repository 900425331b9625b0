/*
 * Turns a received frame into a typed message by matching on the pair of command and data length
 * code (DLC), reading fields at fixed offsets with the MarklinCanBinary helpers. Each message also
 * gets the frame's response flag and hash. A command arriving with a DLC that is not listed falls
 * through to UnknownMarklinCanMessage, which keeps the original frame and a reason text. Config
 * read, config write and S88 event layouts are split out into private helpers.
 */
namespace PelroVik.Protocol.MarklinCan;

public sealed class MarklinCanMessageRegistry
{
    /// <summary>Decodes a received frame into its message; unsupported commands and lengths become <see cref="UnknownMarklinCanMessage"/>.</summary>
    public static MarklinCanMessage Decode(MarklinCanFrame frame)
    {
        // Only the first Dlc bytes are viewed, so every index and slice below is bounded by the
        // declared length rather than by the size of the Data buffer.
        var data = frame.Data.AsSpan(0, frame.Dlc);
        bool response = frame.Response;
        ushort hash = frame.Hash;
        // The arms are checked top to bottom and the first match wins. System takes any DLC of 5
        // or more, with bytes after the subcommand becoming arguments (DLC 7 gives two argument
        // bytes). AccessoryConfiguration and StatusData accept every DLC, so they never reach the
        // unknown arm. For S88Polling, DLC 5 carries a single byte at offset 4. DLC 7 passes 0 in
        // that slot and instead reads byte 4 and a ushort at offset 5. Optional trailing fields
        // become null when the shorter DLC is received.
        return (frame.Command, frame.Dlc) switch
        {
            (MarklinCanCommand.System, >= 5) => new MarklinSystemMessage(MarklinCanBinary.ReadUInt32(data),
                (MarklinSystemSubcommand)data[4], data[5..].ToArray(), response, hash),
            (MarklinCanCommand.LocomotiveDiscovery, 0 or 1 or 5 or 6) => new MarklinLocomotiveDiscoveryMessage(data.ToArray(), response, hash),
            (MarklinCanCommand.MfxBind, 6) => new MarklinMfxBindMessage(MarklinCanBinary.ReadUInt32(data), MarklinCanBinary.ReadUInt16(data[4..]), response, hash),
            (MarklinCanCommand.MfxVerify, 6 or 7) => new MarklinMfxVerifyMessage(MarklinCanBinary.ReadUInt32(data),
                MarklinCanBinary.ReadUInt16(data[4..]), frame.Dlc == 7 ? data[6] : null, response, hash),
            (MarklinCanCommand.LocomotiveSpeed, 4 or 6) => new MarklinLocomotiveSpeedMessage(MarklinCanBinary.ReadUInt32(data),
                frame.Dlc == 6 ? MarklinCanBinary.ReadUInt16(data[4..]) : null, response, hash),
            (MarklinCanCommand.LocomotiveDirection, 4 or 5) => new MarklinLocomotiveDirectionMessage(MarklinCanBinary.ReadUInt32(data),
                frame.Dlc == 5 ? (MarklinLocomotiveDirection)data[4] : null, response, hash),
            (MarklinCanCommand.LocomotiveFunction, 5 or 6 or 8) => new MarklinLocomotiveFunctionMessage(MarklinCanBinary.ReadUInt32(data), data[4],
                frame.Dlc >= 6 ? data[5] : null, frame.Dlc == 8 ? MarklinCanBinary.ReadUInt16(data[6..]) : null, response, hash),
            (MarklinCanCommand.ReadConfig, 6 or 7) => DecodeReadConfig(frame, data),
            (MarklinCanCommand.WriteConfig, 8) => DecodeWriteConfig(frame, data),
            (MarklinCanCommand.AccessorySwitch, 6 or 8) => new MarklinAccessorySwitchMessage(MarklinCanBinary.ReadUInt32(data), data[4], data[5],
                frame.Dlc == 8 ? MarklinCanBinary.ReadUInt16(data[6..]) : null, response, hash),
            (MarklinCanCommand.AccessoryConfiguration, _) => new MarklinAccessoryConfigurationMessage(data.ToArray(), response, hash),
            (MarklinCanCommand.S88Polling, 5) => new MarklinS88PollingMessage(MarklinCanBinary.ReadUInt32(data), data[4], IsResponse: response, MessageHash: hash),
            (MarklinCanCommand.S88Polling, 7) => new MarklinS88PollingMessage(MarklinCanBinary.ReadUInt32(data), 0, data[4],
                MarklinCanBinary.ReadUInt16(data[5..]), response, hash),
            (MarklinCanCommand.S88Event, 4 or 5 or 8) => DecodeS88Event(frame, data),
            (MarklinCanCommand.Sx1Event, 5 or 6) => new MarklinSx1EventMessage(data.ToArray(), response, hash),
            (MarklinCanCommand.Ping, 0) => new MarklinPingMessage(IsResponse: response, MessageHash: hash),
            (MarklinCanCommand.Ping, 8) => new MarklinPingMessage(MarklinCanBinary.ReadUInt32(data), MarklinCanBinary.ReadUInt16(data[4..]),
                MarklinCanBinary.ReadUInt16(data[6..]), response, hash),
            (MarklinCanCommand.StatusData, _) => new MarklinStatusDataMessage(data.ToArray(), response, hash),
            (MarklinCanCommand.ConfigDataRequest, 8) => new MarklinConfigDataRequestMessage(data.ToArray(), response, hash),
            (MarklinCanCommand.ConfigDataStream, 6 or 7 or 8) => new MarklinConfigDataStreamMessage(data.ToArray(), response, hash),
            _ => new UnknownMarklinCanMessage(frame, $"Unsupported command 0x{(byte)frame.Command:X2} with DLC {frame.Dlc}."),
        };
    }

    /// <summary>
    /// The config number spans 10 bits: the low two bits of byte 4 are its high bits and byte 5 its
    /// low bits, plus one. For example, bytes 0x05 and 0x10 give (0x01 &lt;&lt; 8 | 0x10) + 1 = 273
    /// with index 0x05 &gt;&gt; 2 = 1. The value byte exists only at DLC 7. The sixth argument is
    /// true only for a response frame of DLC 6, one that carries no value byte.
    /// </summary>
    private static MarklinReadConfigMessage DecodeReadConfig(MarklinCanFrame frame, ReadOnlySpan<byte> data) =>
        new(
            MarklinCanBinary.ReadUInt32(data),
            (ushort)(((data[4] & 0x03) << 8 | data[5]) + 1),
            (byte)(data[4] >> 2),
            frame.Dlc == 7 ? data[6] : null,
            frame.Response,
            frame.Response && frame.Dlc == 6,
            frame.Hash);

    /// <summary>
    /// Uses the same 10-bit number and 6-bit index split as DecodeReadConfig. The caller admits
    /// only DLC 8, so bytes 6 and 7 are always present.
    /// </summary>
    private static MarklinWriteConfigMessage DecodeWriteConfig(MarklinCanFrame frame, ReadOnlySpan<byte> data) =>
        new(
            MarklinCanBinary.ReadUInt32(data),
            (ushort)(((data[4] & 0x03) << 8 | data[5]) + 1),
            (byte)(data[4] >> 2),
            data[6],
            data[7],
            frame.Response,
            frame.Hash);

    /// <summary>
    /// The caller passes only DLC 4, 5 or 8, so the default arm handles DLC 8. Every shape starts
    /// with two ushorts at offsets 0 and 2. DLC 5 adds byte 4, while DLC 8 passes null for that
    /// slot and reads bytes 4 and 5 plus a ushort at offset 6.
    /// </summary>
    private static MarklinS88EventMessage DecodeS88Event(MarklinCanFrame frame, ReadOnlySpan<byte> data) => frame.Dlc switch
    {
        4 => new(
            MarklinCanBinary.ReadUInt16(data),
            MarklinCanBinary.ReadUInt16(data[2..]),
            IsResponse: frame.Response,
            MessageHash: frame.Hash),
        5 => new(
            MarklinCanBinary.ReadUInt16(data),
            MarklinCanBinary.ReadUInt16(data[2..]),
            data[4],
            IsResponse: frame.Response,
            MessageHash: frame.Hash),
        _ => new(
            MarklinCanBinary.ReadUInt16(data),
            MarklinCanBinary.ReadUInt16(data[2..]),
            null,
            data[4],
            data[5],
            MarklinCanBinary.ReadUInt16(data[6..]),
            frame.Response,
            frame.Hash)
    };
}
