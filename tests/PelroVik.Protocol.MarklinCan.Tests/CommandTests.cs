/*
 * Pins the payload bytes and CAN priorities the command builders produce, along with their
 * argument checks. It also checks how ResponseMatches pairs a reply with the request it answers.
 * Payload renders only the first Dlc data bytes, so the unused part of the eight-byte data area is
 * excluded from the comparisons.
 */
using PelroVik.Protocol.MarklinCan;

namespace PelroVik.Protocol.MarklinCan.Tests;

public sealed class CommandTests
{
    private static string Payload(MarklinCanMessage message)
    {
        var frame = message.ToFrame();
        return Convert.ToHexString(frame.Data, 0, frame.Dlc);
    }

    [Fact]
    public void BuildersProduceProtocolPayloadsAndPriorities()
    {
        Assert.Equal("0000000000", Payload(MarklinCanCommands.SystemStop()));
        Assert.Equal((byte)MarklinCanPriority.Critical, MarklinCanCommands.SystemStop().ToFrame().Priority);
        // Payloads begin with the big-endian four-byte UID, so 0x4006 becomes 00004006. A
        // subcommand byte (3 here) and any arguments follow.
        Assert.Equal("0000400603", Payload(MarklinCanCommands.EmergencyStopLocomotive(0x4006)));
        Assert.Equal((byte)MarklinCanPriority.LocomotiveStop, MarklinCanCommands.EmergencyStopLocomotive(0x4006).ToFrame().Priority);
        Assert.Equal("000040060502", Payload(MarklinCanCommands.SetLocomotiveProtocol(0x4006, 2)));
        // The switch time is a 16-bit count of 10 ms units. So 20 encodes as 0x0014, and the 200
        // ms passed to SwitchAccessory below also ends as 0x0014.
        Assert.Equal("00000000060014", Payload(MarklinCanCommands.SetAccessorySwitchTime(20)));
        Assert.Equal("0000300001010014", Payload(MarklinCanCommands.SwitchAccessory(0x3000, 1, true, TimeSpan.FromMilliseconds(200))));
        // CV 11 is sent zero-based as 10 in the low ten bits, with index 2 in the six bits above.
        // (2 << 10) | 10 packs to 0x080A, followed by the count 10 as 0x0A.
        Assert.Equal("00004006080A0A", Payload(MarklinCanCommands.ReadConfig(0x4006, 11, 2, 10)));
        // The file name is ASCII, zero-padded to eight bytes. A name with a second argument
        // spreads over several frames, three for this pair.
        Assert.Equal(["6C6F6B7300000000"], MarklinCanCommands.RequestConfigData("loks").Select(Payload));
        Assert.Equal(3, MarklinCanCommands.RequestConfigData("lokinfo", "BR 01").Count);
    }

    [Fact]
    public void BuildersRejectOutOfRangeArguments()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => MarklinCanCommands.SetFunction(0x4006, 32, true));
        Assert.Throws<ArgumentOutOfRangeException>(() => MarklinCanCommands.SetSpeed(0x4006, 1.5));
        Assert.Throws<ArgumentException>(() => MarklinCanCommands.RequestConfigData("toolongname"));
        // This CV is only rejected when ToFrame packs the fields, not when ReadConfig is called.
        Assert.Throws<ArgumentOutOfRangeException>(() => MarklinCanCommands.ReadConfig(0x4006, 1025, 0, 1).ToFrame());
    }

    [Fact]
    public void ResponseMatchesOnlyTheAnswerToItsRequest()
    {
        // A reply matches only when it is a response of the same message type, for the same UID
        // and the same function number. Changing any one of these makes the match fail.
        var request = MarklinCanCommands.GetFunction(0x4006, 5);

        Assert.True(MarklinCanCommands.ResponseMatches(request, new MarklinLocomotiveFunctionMessage(0x4006, 5, 1, IsResponse: true)));
        Assert.False(MarklinCanCommands.ResponseMatches(request, new MarklinLocomotiveFunctionMessage(0x4006, 6, 1, IsResponse: true)));
        Assert.False(MarklinCanCommands.ResponseMatches(request, new MarklinLocomotiveFunctionMessage(0x4007, 5, 1, IsResponse: true)));
        Assert.False(MarklinCanCommands.ResponseMatches(request, new MarklinLocomotiveFunctionMessage(0x4006, 5, 1)));
        Assert.False(MarklinCanCommands.ResponseMatches(request, new MarklinLocomotiveSpeedMessage(0x4006, 0, IsResponse: true)));

        // For system messages the subcommand must agree as well. A Go reply from the same UID does
        // not answer a Status request.
        var status = MarklinCanCommands.SystemStatus(0x12345678, 1);
        Assert.True(MarklinCanCommands.ResponseMatches(status, new MarklinSystemMessage(0x12345678, MarklinSystemSubcommand.Status, [1, 0, 7], IsResponse: true)));
        Assert.False(MarklinCanCommands.ResponseMatches(status, new MarklinSystemMessage(0x12345678, MarklinSystemSubcommand.Go, [], IsResponse: true)));
    }
}
