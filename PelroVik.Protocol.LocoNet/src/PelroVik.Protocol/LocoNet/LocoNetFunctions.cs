/*
 * Keeps which locomotive function numbers are on and encodes groups of them into LocoNet frames. A
 * caller updates a LocoNetFunctionState and then asks the encoder for the group that holds the
 * changed function. Each encoder rebuilds the full bit mask of that group from the state, so every
 * send carries the whole group and not just the one changed bit. F0-F8 use standard messages and
 * F9-F28 use the Uhlenbrock messages. F29-F68 are wrapped as DCC packets inside an
 * immediate-packet frame.
 */
namespace PelroVik.Protocol.LocoNet;

/// <summary>
/// Holds the logical state of function numbers 0-32767. The actual wire format
/// depends on DCC addressing and the active LocoNet function convention.
/// </summary>
public sealed class LocoNetFunctionState
{
    public const int MaximumFunctionNumber = 32767;

    /// <summary>
    /// Only enabled numbers are stored, so absence means off; both indexer accessors validate the
    /// range first.
    /// </summary>
    private readonly HashSet<int> enabled = new();

    public bool this[int function]
    {
        get
        {
            Validate(function);
            return enabled.Contains(function);
        }
        set
        {
            Validate(function);
            if (value)
            {
                enabled.Add(function);
            }
            else
            {
                enabled.Remove(function);
            }
        }
    }

    /// <summary>
    /// Exposes the live set, so it reflects later changes; Clone gives an independent snapshot.
    /// </summary>
    public IReadOnlySet<int> Enabled => enabled;

    public LocoNetFunctionState Clone()
    {
        LocoNetFunctionState copy = new();
        foreach (int function in enabled)
        {
            copy.enabled.Add(function);
        }

        return copy;
    }

    private static void Validate(int function)
    {
        if (function is < 0 or > MaximumFunctionNumber)
        {
            throw new ArgumentOutOfRangeException(nameof(function));
        }
    }
}

/// <summary>
/// Encodes function state into LocoNet frames. F0-F4 and F5-F8 have separate
/// standard LocoNet messages; functions 9-28 use Uhlenbrock's private
/// extension messages.
/// </summary>
public static class LocoNetFunctionEncoder
{
    public static LocoNetFrame EncodeTraditional(
        byte slot,
        bool forward,
        LocoNetFunctionState functions)
    {
        // Bit 0x20 marks reverse, 0x10 is F0 and F1-F4 use bits 0-3; reverse with F0 and F3 on
        // gives 0x20 | 0x10 | 0x04 = 0x34.
        byte bits = forward ? (byte)0 : (byte)0x20;
        if (functions[0])
        {
            bits |= 0x10;
        }

        for (int function = 1; function <= 4; function++)
        {
            if (functions[function])
            {
                bits |= (byte)(1 << (function - 1));
            }
        }

        return LocomotiveDirectionFunctionsMessage.Create(slot, bits).Frame;
    }

    public static LocoNetFrame EncodeSound(
        byte slot,
        LocoNetFunctionState functions)
    {
        byte bits = 0;
        // F5-F8 map to bits 0-3; F6 and F8 on gives 0x0A.
        for (int function = 5; function <= 8; function++)
        {
            if (functions[function])
            {
                bits |= (byte)(1 << (function - 5));
            }
        }

        return LocomotiveSoundFunctionsMessage.Create(slot, bits).Frame;
    }

    /// <summary>
    /// Builds the Uhlenbrock function update for the changed function 9-28.
    /// </summary>
    public static LocoNetFrame EncodeUhlenbrock(
        byte slot,
        int changedFunction,
        LocoNetFunctionState functions)
    {
        // F12 always goes to the F9-F12 message here, even though the special-function message can
        // also carry it.
        return changedFunction switch
        {
            >= 9 and <= 12 =>
                UhlenbrockFunctions9To12Message.Create(slot, functions).Frame,
            >= 13 and <= 28 =>
                UhlenbrockSpecialFunctionsMessage
                    .Create(slot, changedFunction, functions).Frame,
            _ => throw new ArgumentOutOfRangeException(
                nameof(changedFunction)),
        };
    }

    /// <summary>
    /// Builds the DCC feature-expansion packet (0xD8-0xDC) for the group of
    /// eight functions 29-68 holding the changed function, sent to the rails
    /// by the command station as an OPC_IMM_PACKET.
    /// </summary>
    public static ImmediatePacketMessage EncodeImmediateFunctions(
        int address,
        int changedFunction,
        LocoNetFunctionState functions)
    {
        if (address is < 1 or > 10239)
        {
            throw new ArgumentOutOfRangeException(nameof(address));
        }

        if (changedFunction is < 29 or > 68)
        {
            throw new ArgumentOutOfRangeException(nameof(changedFunction));
        }

        // Groups of eight start at 29; changedFunction 45 gives group (45 - 29) / 8 = 2, first 45,
        // opcode byte 0xDA, and covers F45-F52 in bits 0-7.
        int group = (changedFunction - 29) / 8;
        int first = 29 + group * 8;
        byte bits = 0;
        for (int function = first; function < first + 8; function++)
        {
            if (functions[function])
            {
                bits |= (byte)(1 << (function - first));
            }
        }

        // Four bytes cover the longest case: two address bytes plus instruction and data.
        Span<byte> packet = stackalloc byte[4];
        int length = EncodeAddress(address, packet);
        packet[length++] = (byte)(0xD8 + group);
        packet[length++] = bits;

        const byte repetitions = 4;
        ReadOnlySpan<byte> dcc = packet[..length];
        Span<byte> payload = stackalloc byte[9];
        payload[0] = 0x0B;
        payload[1] = 0x7F;
        // High nibble is the DCC byte count and low nibble the repeat count; a three-byte packet
        // gives 0x34.
        payload[2] = (byte)((length << 4) | repetitions);
        payload[3] = (byte)(0x20 | PeerTransferMessage.PackHighBits(dcc));
        // Each DCC byte keeps only its low seven bits here; the high bits travel in payload[3]
        // through PackHighBits.
        for (int index = 0; index < length; index++)
        {
            payload[4 + index] = (byte)(dcc[index] & 0x7F);
        }

        LocoNetFrame frame = LocoNetFrame.Create(0xED, payload);
        return new ImmediatePacketMessage(frame, repetitions, dcc.ToArray());
    }

    /// <summary>
    /// Addresses up to 127 take one byte; larger ones take two, with the top six address bits under
    /// a 0xC0 prefix. For 1000 (0x3E8) the bytes are 0xC3, 0xE8. The 10239 limit keeps the top bits
    /// within six.
    /// </summary>
    private static int EncodeAddress(int address, Span<byte> packet)
    {
        if (address <= 127)
        {
            packet[0] = (byte)address;
            return 1;
        }

        packet[0] = unchecked((byte)(0xC0 | ((address >> 8) & 0x3F)));
        packet[1] = unchecked((byte)address);
        return 2;
    }
}

/// <summary>
/// Sets functions 9-12 with the Uhlenbrock extension message.
/// </summary>
public sealed record UhlenbrockFunctions9To12Message(
    LocoNetFrame Value,
    byte Slot,
    byte FunctionMask) : LocoNetMessage(Value, LocoNetMessageCategory.Functions, $"Slot {Slot} F9-F12: 0x{FunctionMask:X2}")
{
    /// <summary>
    /// Returns false outside 9-12 instead of throwing.
    /// </summary>
    public bool this[int function] =>
        function is >= 9 and <= 12
        && (FunctionMask & (1 << (function - 9))) != 0;

    public static UhlenbrockFunctions9To12Message Create(
        byte slot,
        LocoNetFunctionState functions)
    {
        byte bits = 0;
        for (int function = 9; function <= 12; function++)
        {
            if (functions[function])
            {
                bits |= (byte)(1 << (function - 9));
            }
        }

        ReadOnlySpan<byte> packet = [slot, bits];
        LocoNetFrame frame = LocoNetFrame.Create(0xA3, packet);

        return new UhlenbrockFunctions9To12Message(frame, slot, bits);
    }
}

/// <summary>
/// Sets extended functions 13-19, 21-27, or 12, 20 and 28.
/// </summary>
public sealed record UhlenbrockSpecialFunctionsMessage(
    LocoNetFrame Value,
    byte Slot,
    byte FunctionToken,
    byte FunctionMask) : LocoNetMessage(Value, LocoNetMessageCategory.Functions, $"Slot {Slot} special functions {FunctionToken}: 0x{FunctionMask:X2}")
{
    public const byte SpecialToken = 0x20;
    public const byte Functions13To19Token = 8;
    public const byte Functions21To27Token = 9;
    public const byte Functions12_20_28Token = 5;

    /// <summary>
    /// Listed in bit order, so index i matches bit i of the mask for the first two groups.
    /// </summary>
    private static readonly int[] Functions13To19 = [13, 14, 15, 16, 17, 18, 19];
    private static readonly int[] Functions21To27 = [21, 22, 23, 24, 25, 26, 27];
    private static readonly int[] Functions12_20_28 = [12, 20, 28];

    public IReadOnlyList<int> FunctionNumbers =>
        FunctionToken switch
        {
            Functions13To19Token => Functions13To19,
            Functions21To27Token => Functions21To27,
            Functions12_20_28Token => Functions12_20_28,
            _ => Array.Empty<int>(),
        };

    /// <summary>
    /// Tokens 8 and 9 use bit 0 for the lowest function; token 5 uses bits 4, 5 and 6 for F12, F20
    /// and F28.
    /// </summary>
    public bool this[int function] =>
        FunctionToken switch
        {
            Functions13To19Token =>
                function is >= 13 and <= 19
                && (FunctionMask & (1 << (function - 13))) != 0,
            Functions21To27Token =>
                function is >= 21 and <= 27
                && (FunctionMask & (1 << (function - 21))) != 0,
            Functions12_20_28Token =>
                function switch
                {
                    12 => (FunctionMask & 0x10) != 0,
                    20 => (FunctionMask & 0x20) != 0,
                    28 => (FunctionMask & 0x40) != 0,
                    _ => false,
                },
            _ => false,
        };

    public static UhlenbrockSpecialFunctionsMessage Create(
        byte slot,
        int changedFunction,
        LocoNetFunctionState functions)
    {
        byte token;
        byte mask = 0;
        // 12 is not accepted here, so a change to F12 alone cannot build the token-5 message.
        if (changedFunction is >= 13 and <= 19)
        {
            token = Functions13To19Token;
            for (int function = 13; function <= 19; function++)
            {
                if (functions[function])
                {
                    mask |= (byte)(1 << (function - 13));
                }
            }
        }
        else if (changedFunction is >= 21 and <= 27)
        {
            token = Functions21To27Token;
            for (int function = 21; function <= 27; function++)
            {
                if (functions[function])
                {
                    mask |= (byte)(1 << (function - 21));
                }
            }
        }
        else if (changedFunction is 20 or 28)
        {
            // F20 and F28 on with F12 off gives mask 0x60; F12's current state is always included
            // so the whole group is resent.
            token = Functions12_20_28Token;
            if (functions[12])
            {
                mask |= 0x10;
            }

            if (functions[20])
            {
                mask |= 0x20;
            }

            if (functions[28])
            {
                mask |= 0x40;
            }
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(changedFunction));
        }

        // Payload order is special token, slot, group token, mask.
        ReadOnlySpan<byte> packet = [SpecialToken, slot, token, mask];
        LocoNetFrame frame = LocoNetFrame.Create(0xD4, packet);

        return new UhlenbrockSpecialFunctionsMessage(frame, slot, token, mask);
    }
}
