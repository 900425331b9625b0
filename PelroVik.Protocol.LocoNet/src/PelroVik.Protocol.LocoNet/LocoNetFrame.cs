/*
 * Immutable LocoNet frame over a private copy of its bytes, with value equality based on byte
 * content. Create builds a frame from an opcode and payload. It asks LocoNetFrameLength whether
 * the size fits the opcode, then appends the checksum from LocoNetChecksum.
 */
namespace PelroVik.Protocol.LocoNet;

public sealed class LocoNetFrame : IEquatable<LocoNetFrame>
{
    private readonly byte[] bytes;

    public LocoNetFrame(ReadOnlySpan<byte> value)
    {
        // Frames shorter than 2 or longer than 127 bytes are rejected; the checksum is not checked
        // here.
        if (value.Length is < 2 or > 127) throw new ArgumentOutOfRangeException(nameof(value));
        bytes = value.ToArray();
    }

    public byte Opcode => bytes[0];
    public int Length => bytes.Length;
    public ReadOnlyMemory<byte> Bytes => bytes;
    public bool HasValidChecksum => LocoNetChecksum.IsValid(bytes);
    public string Hex => Convert.ToHexString(bytes);
    public byte this[int index] => bytes[index];

    public static LocoNetFrame Create(byte opcode, params ReadOnlySpan<byte> payload)
    {
        // For fixed-length opcodes the expected length ignores the payload, so for example opcode
        // 0xA0 with a 3-byte payload yields 4, not 5, and throws.
        var length = LocoNetFrameLength.GetExpectedLength(opcode, payload.Length + 2);
        if (length != payload.Length + 2) throw new ArgumentException($"Opcode 0x{opcode:X2} requires a {length}-byte frame.", nameof(payload));
        var value = new byte[length];
        value[0] = opcode;
        payload.CopyTo(value.AsSpan(1));
        // The checksum covers everything except the last byte, which receives it.
        value[^1] = LocoNetChecksum.Calculate(value.AsSpan(0, value.Length - 1));
        return new LocoNetFrame(value);
    }

    /// <summary>
    /// Equality and hash both walk every byte, so equal frames hash alike.
    /// </summary>
    public bool Equals(LocoNetFrame? other) => other is not null && bytes.AsSpan().SequenceEqual(other.bytes);
    public override bool Equals(object? obj) => obj is LocoNetFrame other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in bytes) hash.Add(item);
        return hash.ToHashCode();
    }

    public override string ToString() => Hex;
}
