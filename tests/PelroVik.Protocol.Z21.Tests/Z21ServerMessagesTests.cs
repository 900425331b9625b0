/*
 * Every factory output takes the full path: encoded to bytes, split as a datagram, then decoded to
 * a typed message. Each test compares the values passed in with the fields that come out. The last
 * test checks the factory's range limits.
 */
namespace PelroVik.Protocol.Z21.Tests;

/// <summary>Packets the gateway sends to Z21 LAN apps, read back through the client's own decoder.</summary>
public class Z21ServerMessagesTests
{
    private readonly Z21MessageDecoder decoder = new();

    [Fact]
    public void LocomotiveInfoRoundTrips()
    {
        // Functions up to F31 round-trip, including F28 and F31. Full speed in 28-step mode
        // decodes back as exactly 1.0, and the busy flag survives.
        var functions = new Dictionary<int, bool> { [0] = true, [4] = true, [9] = true, [13] = true, [28] = true, [31] = true };
        var packet = Z21ServerMessages.LocomotiveInfo(300, Z21SpeedStepMode.Dcc28, Z21Direction.Reverse, 1.0, Z21StopKind.None, functions, busy: true);

        var info = Assert.IsType<Z21LocomotiveInfo>(Decode(packet));
        Assert.Equal((300, Z21SpeedStepMode.Dcc28, Z21Direction.Reverse, 1.0, true), (info.Address, info.SpeedSteps, info.Direction, info.NormalizedSpeed, info.Busy));
        Assert.Equal(functions.Keys.Order(), info.Functions.Where(pair => pair.Value).Select(pair => pair.Key).Order());
    }

    [Fact]
    public void StationRepliesDecodeToTypedMessages()
    {
        var hardware = Assert.IsType<Z21HardwareInfoMessage>(Decode(Z21ServerMessages.HardwareInfo(Z21HardwareType.Z21New, new Z21FirmwareVersion(1, 43))));
        Assert.Equal((Z21HardwareType.Z21New, new Z21FirmwareVersion(1, 43)), (hardware.HardwareType, hardware.Firmware));
        Assert.Equal(new Z21FirmwareVersion(1, 43), Assert.IsType<Z21FirmwareVersionMessage>(Decode(Z21ServerMessages.FirmwareVersion(new(1, 43)))).Firmware);
        // Code() with no argument decodes as unlocked. XBusVersion() with no argument reports
        // version 0x40 and station ID 0x12.
        Assert.Equal(Z21LockCode.Unlocked, Assert.IsType<Z21CodeMessage>(Decode(Z21ServerMessages.Code())).Code);
        var version = Assert.IsType<Z21XBusVersionMessage>(Decode(Z21ServerMessages.XBusVersion()));
        Assert.Equal((0x40, 0x12), ((int)version.XBusVersion, (int)version.CommandStationId));
        Assert.Equal(Z21CentralState.EmergencyStop, Assert.IsType<Z21SystemStatusMessage>(Decode(Z21ServerMessages.Status(Z21CentralState.EmergencyStop))).CentralState);
        Assert.IsType<Z21EmergencyStopMessage>(Decode(Z21ServerMessages.EmergencyStop()));
        Assert.False(Assert.IsType<Z21TrackPowerMessage>(Decode(Z21ServerMessages.TrackPower(false))).On);
        Assert.IsType<Z21UnknownXBusCommandMessage>(Decode(Z21ServerMessages.UnknownCommand()));
        Assert.Equal(Z21BroadcastFlags.RBus, Assert.IsType<Z21BroadcastFlagsMessage>(Decode(Z21ServerMessages.BroadcastFlags(Z21BroadcastFlags.RBus))).Flags);

        var turnout = Assert.IsType<Z21TurnoutInfo>(Decode(Z21ServerMessages.TurnoutInfo(0x123, Z21TurnoutPosition.Output2)));
        Assert.Equal((0x123, Z21TurnoutPosition.Output2), (turnout.FunctionAddress, turnout.Position));
        var mode = Assert.IsType<Z21LocomotiveModeMessage>(Decode(Z21ServerMessages.LocomotiveMode(1234, Z21DecoderMode.Motorola)));
        Assert.Equal((1234, Z21DecoderMode.Motorola), (mode.Address, mode.Mode));

        // The casts below only align the tuple element types so that Assert.Equal compares values.
        var state = Assert.IsType<Z21SystemStateMessage>(Decode(Z21ServerMessages.SystemState(Z21CentralState.TrackVoltageOff,
            Z21DeviceCapabilities.Dcc | Z21DeviceCapabilities.LocomotiveCommands, mainCurrent: 250, temperature: 35, trackVoltage: 16000)));
        Assert.Equal((250, 35, (ushort)16000, Z21CentralState.TrackVoltageOff, Z21DeviceCapabilities.Dcc | Z21DeviceCapabilities.LocomotiveCommands),
            ((int)state.MainCurrent, (int)state.Temperature, state.TrackVoltage, state.CentralState, state.Capabilities));
    }

    [Fact]
    public void ServerMessagesRefuseOutOfRangeValues()
    {
        // Turnout function address 0x800 is refused, while 0x123 above is accepted. A firmware
        // minor of 100 is refused, while 43 is accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() => Z21ServerMessages.TurnoutInfo(0x800, Z21TurnoutPosition.Output1));
        Assert.Throws<ArgumentOutOfRangeException>(() => Z21ServerMessages.FirmwareVersion(new Z21FirmwareVersion(1, 100)));
    }

    /// <summary>
    /// Assert.Single fails the test unless the encoded packet comes back as exactly one packet.
    /// </summary>
    private IZ21Message Decode(Z21Packet packet) => decoder.Decode(Assert.Single(Z21DatagramCodec.Decode(packet.Encode()).Packets));
}
