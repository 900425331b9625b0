namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// Converts normalized speed (0..1) to and from the Märklin CAN speed value (0..1000).
/// </summary>
public static class MarklinSpeedCodec
{
    /// <summary>
    /// Encode maps 0.5 to 500. NaN, infinity and values outside 0..1 throw. Decode caps at 1000, so
    /// 1200 reads as 1.0.
    /// </summary>
    private const ushort Maximum = 1000;

    /// <summary>Encodes a normalized speed.</summary>
    public static ushort Encode(double normalized)
        => double.IsFinite(normalized) && normalized is >= 0 and <= 1
            ? (ushort)Math.Round(normalized * Maximum)
            : throw new ArgumentOutOfRangeException(nameof(normalized));

    /// <summary>Decodes a station speed value; values above 1000 count as full speed.</summary>
    public static double Decode(ushort speed) => Math.Min(speed, Maximum) / (double)Maximum;
}
