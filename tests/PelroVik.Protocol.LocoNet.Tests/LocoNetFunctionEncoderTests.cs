/*
 * Checks that LocoNetFunctionEncoder packs a locomotive's function state into the traditional,
 * sound, Uhlenbrock and immediate DCC packet messages. It also checks that the message registry
 * decodes these back to the same on/off values, and that function numbers out of range are
 * refused.
 */
using PelroVik.Protocol.LocoNet;

namespace PelroVik.Protocol.LocoNet.Tests;

public class LocoNetFunctionEncoderTests
{
    /// <summary>
    /// Builds a state with just the listed function numbers switched on and all others off.
    /// </summary>
    private static LocoNetFunctionState State(params int[] on)
    {
        var state = new LocoNetFunctionState();
        foreach (var function in on) state[function] = true;
        return state;
    }

    [Fact]
    public void EncodesEachFunctionGroupAndDecodesBack()
    {
        var state = State(0, 2, 5, 8, 10, 13, 19, 20, 28);
        var registry = new LocoNetMessageRegistry();

        var traditional = LocoNetFunctionEncoder.EncodeTraditional(4, forward: true, state);
        var sound = LocoNetFunctionEncoder.EncodeSound(4, state);
        // The second argument is the function number whose group gets encoded; 10, 13 and 28
        // select three different groups.
        var f9 = LocoNetFunctionEncoder.EncodeUhlenbrock(4, 10, state);
        var f13 = LocoNetFunctionEncoder.EncodeUhlenbrock(4, 13, state);
        var f20 = LocoNetFunctionEncoder.EncodeUhlenbrock(4, 28, state);

        Assert.Equal("A10412", traditional.Hex[..6]);
        Assert.Equal("A20409", sound.Hex[..6]);
        Assert.Equal("A30402", f9.Hex[..6]);
        Assert.Equal("D420040841", f13.Hex[..10]);
        Assert.Equal("D420040560", f20.Hex[..10]);

        var direction = Assert.IsType<LocomotiveDirectionFunctionsMessage>(registry.Decode(traditional));
        Assert.Equal([true, true, false, true, false, false], new[] { direction.Forward, direction.Function0, direction.Function1, direction.Function2, direction.Function3, direction.Function4 });
        var special = Assert.IsType<UhlenbrockSpecialFunctionsMessage>(registry.Decode(f20));
        // The group holding function 28 also reports 12 and 20; in the state above 12 is off and
        // 20 and 28 are on.
        Assert.Equal([12, 20, 28], special.FunctionNumbers);
        Assert.Equal([false, true, true], special.FunctionNumbers.Select(number => special[number]));
        Assert.True(Assert.IsType<LocomotiveSoundFunctionsMessage>(registry.Decode(sound))[8]);
    }

    [Theory]
    [InlineData(3, 30, "ED0B7F3422035802000029", new byte[] { 0x03, 0xD8, 0x02 })]
    [InlineData(1234, 37, "ED0B7F442744525901004B", new byte[] { 0xC4, 0xD2, 0xD9, 0x01 })]
    public void EncodesFunctions29To68AsAnImmediateDccPacket(int address, int function, string hex, byte[] dcc)
    {
        // Function 45 is switched on in both cases besides the requested function.
        var message = LocoNetFunctionEncoder.EncodeImmediateFunctions(address, function, State(function, 45));

        Assert.Equal(hex, message.Frame.Hex);
        var decoded = Assert.IsType<ImmediatePacketMessage>(new LocoNetMessageRegistry().Decode(message.Frame));
        // Address 1234 yields one more DCC byte than address 3, because DCC writes long addresses
        // in two bytes.
        Assert.Equal(dcc, decoded.DccPacket);
        Assert.Equal(4, decoded.Repetitions);
        // Function 69 is outside the range the immediate encoder takes, so it throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => LocoNetFunctionEncoder.EncodeImmediateFunctions(address, 69, State()));
    }

    [Fact]
    public void RejectsFunctionsOutsideTheirRange()
    {
        // Functions 8 and 29 both lie outside the range the Uhlenbrock encoder accepts.
        Assert.Throws<ArgumentOutOfRangeException>(() => LocoNetFunctionEncoder.EncodeUhlenbrock(4, 8, new LocoNetFunctionState()));
        Assert.Throws<ArgumentOutOfRangeException>(() => LocoNetFunctionEncoder.EncodeUhlenbrock(4, 29, new LocoNetFunctionState()));
        // The state itself refuses any function number above its maximum.
        Assert.Throws<ArgumentOutOfRangeException>(() => new LocoNetFunctionState()[LocoNetFunctionState.MaximumFunctionNumber + 1] = true);
    }
}
