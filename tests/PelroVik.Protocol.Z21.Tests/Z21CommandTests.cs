/*
 * Pins the exact LAN bytes of several Z21 requests, the locomotive address encoding, and the range
 * and firmware checks of the builders. A packet is a little-endian length, a little-endian header,
 * then the payload. X-bus payloads end with the XOR of their bytes.
 */
namespace PelroVik.Protocol.Z21.Tests;

public class Z21CommandTests
{
    private static readonly Z21FirmwareVersion Firmware143 = new(1, 43);

    [Fact]
    public void RequestsCarryTheLanXLayout()
    {
        // The drive packet reads: 0x0A bytes, header 0x40, X header 0xE4, 0x13 for 128 steps,
        // address 300 as 0xC1 0x2C, and speed 0xFF (forward plus code 127). The checksum is E4 ^
        // 13 ^ C1 ^ 2C ^ FF = E5.
        Assert.Equal("0A004000E413C12CFFE5", Hex(Z21Commands.SetLocomotiveDrive(300, 1.0, Z21SpeedStepMode.Dcc128, Z21Direction.Forward, Z21StopKind.None)));
        Assert.Equal("09004000530005A9FF", Hex(Z21Commands.SetTurnout(5, closed: true, active: true, queue: true)));
        Assert.Equal("0A004000E4F80003859A", Hex(Z21Commands.SetLocomotiveFunction(3, 5, Z21FunctionSwitchType.Toggle, Firmware143)));
        Assert.Equal("0A004000E429000305CB", Hex(Z21Commands.SetLocomotiveFunctionGroup(3, 30, new Dictionary<int, bool> { [29] = true, [31] = true }, Firmware143)));
        Assert.Equal("0800500003010000", Hex(Z21Commands.SetBroadcastFlags(Z21BroadcastFlags.DrivingAndSwitching | Z21BroadcastFlags.RBus | Z21BroadcastFlags.SystemState)));
        Assert.Equal("0700C4000000D0", Hex(Z21Commands.GetCanDetectors(0xD000)));
    }

    /// <summary>
    /// From 128 up, the high byte gets 0xC0. 9999 = 0x270F gives 0x27 | 0xC0 = 0xE7 and 0x0F, while
    /// 127 fits in the low byte alone.
    /// </summary>
    [Theory]
    [InlineData(3, 0x00, 0x03)]
    [InlineData(127, 0x00, 0x7F)]
    [InlineData(128, 0xC0, 0x80)]
    [InlineData(9999, 0xE7, 0x0F)]
    public void LongLocomotiveAddressesSetTheTwoHighBits(int address, byte high, byte low)
    {
        Assert.Equal((high, low), Z21Commands.EncodeLocomotiveAddress(address));
        Assert.Equal(address, Z21Commands.DecodeLocomotiveAddress(high, low));
    }

    [Fact]
    public void OutOfRangeRequestsAreRefused()
    {
        // Locomotive addresses 0 and 10000 are refused, as is turnout 2048. F13 exceeds the F12
        // limit of firmware 1.20, and firmware 1.42 does not support stopping a single locomotive.
        Assert.Throws<ArgumentOutOfRangeException>(() => Z21Commands.EncodeLocomotiveAddress(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => Z21Commands.EncodeLocomotiveAddress(10000));
        Assert.Throws<ArgumentOutOfRangeException>(() => Z21Commands.SetTurnout(2048, true, true, true));
        Assert.Throws<ArgumentOutOfRangeException>(() => Z21Commands.SetLocomotiveFunction(3, 13, Z21FunctionSwitchType.On, new Z21FirmwareVersion(1, 20)));
        Assert.Throws<NotSupportedException>(() => Z21Commands.EmergencyStopLocomotive(3, new Z21FirmwareVersion(1, 42)));
    }

    private static string Hex(Z21Packet packet) => Convert.ToHexString(packet.Encode());
}
