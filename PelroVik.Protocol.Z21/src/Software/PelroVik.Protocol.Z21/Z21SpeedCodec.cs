/*
 * Converts between a normalized speed in 0–1 and the Z21 drive byte. Bit 7 of that byte is the
 * direction and the low seven bits hold a stop code or a step code. Encode scales to MaximumStep
 * and maps the step through EncodeStep, and Decode reverses this with DecodeStep. Codes 0 and 1
 * are reserved for normal and emergency stop.
 */
namespace PelroVik.Protocol.Z21;

public enum Z21Direction { Reverse = 0, Forward = 1 }
public enum Z21StopKind { None, Normal, Emergency }
public enum Z21SpeedStepMode { Dcc14 = 0, Dcc28 = 2, Dcc128 = 3, Motorola14 = 16, Motorola28 = 19 }

public readonly record struct Z21SpeedValue(double Normalized, int Step, Z21StopKind StopKind, Z21Direction Direction);

/// <summary>Encodes and decodes Z21 LAN_X_SET_LOCO_DRIVE speed/direction bytes.</summary>
public static class Z21SpeedCodec {
    /// <param name="normalized">0 is applied stop and 1 is the last usable step for the mode.</param>
    public static byte Encode(
        double normalized,
        Z21SpeedStepMode mode,
        Z21Direction direction = Z21Direction.Forward,
        Z21StopKind stop = Z21StopKind.None) {
        if (!double.IsFinite(normalized) || normalized is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(normalized));
        int sign = direction == Z21Direction.Forward ? 0x80 : 0;
        // Stop kinds take priority over speed: emergency is code 1, and a normal stop or zero
        // speed is code 0. Both keep the direction bit.
        if (stop == Z21StopKind.Emergency) return (byte)(sign | 0x01);
        if (stop == Z21StopKind.Normal || normalized == 0) return (byte)sign;
        int maximum = MaximumStep(mode);
        // The step is rounded half away from zero and clamped to at least 1, so any positive speed
        // moves. On DCC 28, 0.5 gives step 14.
        int step = Math.Clamp((int)Math.Round(normalized * maximum, MidpointRounding.AwayFromZero), 1, maximum);
        return (byte)(sign | EncodeStep(step, mode));
    }

    public static Z21SpeedValue Decode(byte raw, Z21SpeedStepMode mode) {
        var direction = (raw & 0x80) == 0 ? Z21Direction.Reverse : Z21Direction.Forward;
        int code = raw & 0x7F;
        // Codes 0 and 1 decode as stops with zero speed in every mode.
        if (code == 0) return new(0, 0, Z21StopKind.Normal, direction);
        if (code == 1) return new(0, 0, Z21StopKind.Emergency, direction);
        int step = DecodeStep(code, mode);
        int maximum = MaximumStep(mode);
        return new((double)step / maximum, step, Z21StopKind.None, direction);
    }

    public static int MaximumStep(Z21SpeedStepMode mode) => mode switch {
        Z21SpeedStepMode.Dcc14 or Z21SpeedStepMode.Motorola14 => 14,
        Z21SpeedStepMode.Dcc28 or Z21SpeedStepMode.Motorola28 => 28,
        Z21SpeedStepMode.Dcc128 => 126,
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    public static byte CommandMode(Z21SpeedStepMode mode) => mode switch {
        Z21SpeedStepMode.Dcc14 or Z21SpeedStepMode.Motorola14 => 0,
        Z21SpeedStepMode.Dcc28 => 2,
        Z21SpeedStepMode.Dcc128 or Z21SpeedStepMode.Motorola28 => 3,
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// DCC 28 packs the step into five bits. Step 14 gives (14+3)/2 = 8 plus 0x10 for an even step,
    /// which is 0x18, and step 13 gives 0x08.
    /// </summary>
    private static int EncodeStep(int step, Z21SpeedStepMode mode) => mode switch {
        Z21SpeedStepMode.Dcc14 or Z21SpeedStepMode.Motorola14 => step + 1,
        Z21SpeedStepMode.Dcc28 => ((step + 3) / 2) | ((step % 2) == 0 ? 0x10 : 0),
        Z21SpeedStepMode.Dcc128 or Z21SpeedStepMode.Motorola28 => step + 1,
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// Codes outside the valid range are clamped to 1 through the maximum. For DCC 28, 0x18 decodes
    /// to (8-1)*2 = 14 and 0x08 to 8*2-3 = 13, matching EncodeStep.
    /// </summary>
    private static int DecodeStep(int code, Z21SpeedStepMode mode) => mode switch {
        Z21SpeedStepMode.Dcc14 or Z21SpeedStepMode.Motorola14 => Math.Clamp(code - 1, 1, 14),
        Z21SpeedStepMode.Dcc28 => Math.Clamp((code & 0x10) != 0 ? ((code & 0x0F) - 1) * 2 : (code & 0x0F) * 2 - 3, 1, 28),
        Z21SpeedStepMode.Dcc128 or Z21SpeedStepMode.Motorola28 => Math.Clamp(code - 1, 1, 126),
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };
}
