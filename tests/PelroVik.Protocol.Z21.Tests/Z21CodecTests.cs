/*
 * Covers the speed-byte codec for the three DCC step modes, including stop codes and argument
 * checks. It also covers the function codec, which packs function states into group bytes and
 * limits the commandable functions by firmware version.
 */
namespace PelroVik.Protocol.Z21.Tests;

public class Z21CodecTests
{
    /// <summary>
    /// Bit 7 is the forward flag. In 14- and 128-step modes a step maps to code step + 1 because 0
    /// and 1 are stops: 14 forward gives 0x80 | 15 = 0x8F, 126 gives 0x7F. In 28-step mode the code
    /// is step + 3 with its lowest bit moved to bit 4. Step 2 gives 5 = 0b00101, so bits 0-3 hold 2
    /// and bit 4 is set (0x12); step 28 gives 31, forward 0x9F.
    /// </summary>
    [Theory]
    [InlineData(Z21SpeedStepMode.Dcc14, 1.0, Z21Direction.Forward, 0x8F, 14)]
    [InlineData(Z21SpeedStepMode.Dcc28, 2.0 / 28, Z21Direction.Reverse, 0x12, 2)]
    [InlineData(Z21SpeedStepMode.Dcc28, 1.0, Z21Direction.Forward, 0x9F, 28)]
    [InlineData(Z21SpeedStepMode.Dcc128, 1.0, Z21Direction.Reverse, 0x7F, 126)]
    public void SpeedStepsEncodeAndDecode(Z21SpeedStepMode mode, double normalized, Z21Direction direction, byte raw, int step)
    {
        Assert.Equal(raw, Z21SpeedCodec.Encode(normalized, mode, direction));

        var decoded = Z21SpeedCodec.Decode(raw, mode);
        Assert.Equal((step, direction, Z21StopKind.None), (decoded.Step, decoded.Direction, decoded.StopKind));
    }

    [Fact]
    public void StopsUseTheReservedCodesAndBadSpeedsAreRefused()
    {
        // An emergency stop overrides the speed and encodes as code 1 with the direction bit,
        // 0x81. Speed 0 encodes as the normal stop 0x00. The values 1.5 and NaN are refused.
        Assert.Equal(0x81, Z21SpeedCodec.Encode(0.5, Z21SpeedStepMode.Dcc128, Z21Direction.Forward, Z21StopKind.Emergency));
        Assert.Equal(Z21StopKind.Emergency, Z21SpeedCodec.Decode(0x81, Z21SpeedStepMode.Dcc128).StopKind);
        Assert.Equal(0x00, Z21SpeedCodec.Encode(0, Z21SpeedStepMode.Dcc28, Z21Direction.Reverse));
        Assert.Equal(Z21StopKind.Normal, Z21SpeedCodec.Decode(0x00, Z21SpeedStepMode.Dcc28).StopKind);
        Assert.Throws<ArgumentOutOfRangeException>(() => Z21SpeedCodec.Encode(1.5, Z21SpeedStepMode.Dcc128));
        Assert.Throws<ArgumentOutOfRangeException>(() => Z21SpeedCodec.Encode(double.NaN, Z21SpeedStepMode.Dcc128));
    }

    [Fact]
    public void FunctionGroupsPutF0OnBitFourAndOthersInOrder()
    {
        // F0 sits on bit 4 and F1-F4 on bits 0-3, so F0 and F2 give 0x10 | 0x02 = 0x12. In the
        // group holding F13, F13 is bit 0 and F20 bit 7, giving 0x81; F21 is not in that group.
        var states = new Dictionary<int, bool> { [0] = true, [2] = true, [13] = true, [20] = true, [21] = true };

        Assert.Equal(0x12, Z21FunctionCodec.EncodeGroup(Z21FunctionCodec.Groups[0], states));
        Assert.Equal(0x81, Z21FunctionCodec.EncodeGroup(Z21FunctionCodec.GroupFor(13, new(1, 43)), states));
    }

    /// <summary>
    /// Firmware 1.20 commands up to F12, 1.24 up to F28 and 1.42 up to F68. The group lookup
    /// succeeds at the maximum and throws one above it.
    /// </summary>
    [Theory]
    [InlineData(1, 20, 12)]
    [InlineData(1, 24, 28)]
    [InlineData(1, 42, 68)]
    public void FirmwareLimitsTheCommandableFunctions(int major, int minor, int maximum)
    {
        var firmware = new Z21FirmwareVersion(major, minor);

        Assert.Equal(maximum, Z21FunctionCodec.ForFirmware(firmware).MaximumCommandFunction);
        Assert.NotNull(Z21FunctionCodec.GroupFor(maximum, firmware));
        Assert.Throws<ArgumentOutOfRangeException>(() => Z21FunctionCodec.GroupFor(maximum + 1, firmware));
    }
}
