namespace PelroVik.Protocol.ECoS;

/// <summary>Normalized speed plus the native ECoS step and emergency-stop marker.</summary>
public sealed record ECoSSpeed(double Normalized, int WireValue, bool EmergencyStop);

/// <summary>Bidirectional ECoS 0–127 wire codec with 1 reserved for emergency stop.</summary>
public static class ECoSSpeedCodec
{
    public const int Maximum = 127, EmergencyStopValue = 1;

    /// <summary>Encodes a normalized positive speed. Running 1 is made 2 to preserve 1 as e-stop.</summary>
    public static int Encode(double normalized)
    {
        if (!double.IsFinite(normalized) || normalized is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(normalized));
        if (normalized == 0) return 0;
        return Math.Clamp((int)Math.Round(normalized * Maximum, MidpointRounding.AwayFromZero), 2, Maximum);
    }

    /// <summary>Returns the canonical step recognized by ECoS as emergency stop.</summary>
    public static int EncodeEmergencyStop() => EmergencyStopValue;

    /// <summary>Decodes one native ECoS value without losing its stop-distinction bit.</summary>
    public static ECoSSpeed Decode(int value)
    {
        if (value is < 0 or > Maximum) throw new ArgumentOutOfRangeException(nameof(value));
        return value == EmergencyStopValue ? new(0, value, true) : new(value == 0 ? 0 : value / (double)Maximum, value, false);
    }
}
