namespace PelroVik.Protocol.Z21;

/// <summary>Validates and calculates X-BUS XOR checksums used by LAN_X Z21 frames.</summary>
public static class Z21XorChecksum {
    public static byte Calculate(ReadOnlySpan<byte> data) {
        byte checksum = 0;
        foreach (byte value in data) checksum ^= value;
        return checksum;
    }

    /// <summary>
    /// XORing every byte including the checksum yields 0 only when the checksum matches; at least
    /// header plus checksum is required.
    /// </summary>
    public static bool IsValid(ReadOnlySpan<byte> dataWithChecksum) =>
        dataWithChecksum.Length >= 2 && Calculate(dataWithChecksum) == 0;
}

/// <summary>X-BUS message made of X-Header and data. <see cref="ToPacket"/> wraps it in a LAN_X 0x40 packet.</summary>
public sealed class Z21XBusMessage {
    private readonly byte[] data;

    public Z21XBusMessage(byte xHeader, ReadOnlySpan<byte> data = default) {
        XHeader = xHeader;
        // Copies the span so later changes to the caller's buffer do not alter the message.
        this.data = data.ToArray();
    }

    public byte XHeader { get; }
    public ReadOnlyMemory<byte> Data => data;

    public byte Checksum {
        get {
            var frame = new byte[data.Length + 1];
            frame[0] = XHeader; data.CopyTo(frame.AsSpan(1));
            return Z21XorChecksum.Calculate(frame);
        }
    }

    /// <summary>Returns X-Header, data and checksum, without DataLen/Header.</summary>
    public byte[] Encode() {
        var result = new byte[data.Length + 2];
        result[0] = XHeader;
        data.CopyTo(result.AsSpan(1));
        // Checksum covers header and data only, e.g. header 0x21 with data 0x24 gives 0x21 ^ 0x24
        // = 0x05.
        result[^1] = Z21XorChecksum.Calculate(result.AsSpan(0, result.Length - 1));
        return result;
    }

    public Z21Packet ToPacket() => new(0x40, Encode());

    /// <summary>Decodes the X-BUS payload beginning at its X-Header—not a LAN_X 0x40 packet header.</summary>
    public static Z21XBusMessage Decode(ReadOnlySpan<byte> payload) {
        if (payload.Length < 2) throw new Z21ProtocolException("An X-BUS payload requires a header and XOR checksum.");
        if (!Z21XorChecksum.IsValid(payload)) throw new Z21ProtocolException("Invalid X-BUS XOR checksum.");
        // Drops header and checksum; a two-byte payload yields empty data.
        return new(payload[0], payload[1..^1]);
    }

    public override string ToString() => $"X-BUS 0x{XHeader:X2} {Convert.ToHexString(data)}";
}
