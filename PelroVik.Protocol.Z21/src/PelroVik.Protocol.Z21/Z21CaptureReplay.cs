using System.Text.Json;

namespace PelroVik.Protocol.Z21;

/// <summary>One exact UDP datagram captured for deterministic protocol replay or regression reproduction.</summary>
public sealed record Z21CaptureRecord(DateTimeOffset Timestamp, string Direction, string DatagramHex);

/// <summary>JSONL capture and replay support without changing the complete UDP datagram byte sequence.</summary>
public static class Z21CaptureReplay
{
    /// <summary>Serializes a capture record as one newline-delimited JSON line.</summary>
    public static string Serialize(Z21CaptureRecord record) => JsonSerializer.Serialize(record);

    /// <summary>Deserializes one previously captured record line.</summary>
    public static Z21CaptureRecord Deserialize(string line) => JsonSerializer.Deserialize<Z21CaptureRecord>(line)
        ?? throw new Z21ProtocolException("Invalid Z21 capture record.");

    /// <summary>Decodes all exact datagrams contained in captured lines in their original capture order.</summary>
    public static IReadOnlyList<Z21PacketBatch> Replay(IEnumerable<string> lines, string direction = "RX")
        => lines.Where(line => !string.IsNullOrWhiteSpace(line)).Select(Deserialize).Where(record => record.Direction.Equals(direction, StringComparison.OrdinalIgnoreCase))
            .Select(record => Z21DatagramCodec.Decode(Convert.FromHexString(record.DatagramHex))).ToArray();
}

/// <summary>Whether a 68-F capability packet commands all functions or only reports their state.</summary>
public enum Z21FunctionStateConfidence { Unavailable, Observed, CommandedOnly }

/// <summary>Inclusive function address range carried by a 68-F function-state response.</summary>
public sealed record Z21FunctionGroup(byte Group, int FirstFunction, int LastFunction, Z21FunctionStateConfidence Confidence);

/// <summary>Effective command and state limits reported by a firmware-dependent Z21 base station.</summary>
public sealed record Z21FunctionCapability(int MaximumCommandFunction, int MaximumObservedFunction, bool BinaryStates);

/// <summary>Firmware-dependent and boundary-safe encoding or decoding of Z21 function states.</summary>
public static class Z21FunctionCodec
{
    /// <summary>Official 68-F response groups.</summary>
    public static readonly IReadOnlyList<Z21FunctionGroup> Groups = [
        new(0x20, 0, 4, Z21FunctionStateConfidence.Observed), new(0x21, 5, 8, Z21FunctionStateConfidence.Observed),
        new(0x22, 9, 12, Z21FunctionStateConfidence.Observed), new(0x23, 13, 20, Z21FunctionStateConfidence.Observed),
        new(0x28, 21, 28, Z21FunctionStateConfidence.Observed), new(0x29, 29, 36, Z21FunctionStateConfidence.CommandedOnly),
        new(0x2A, 37, 44, Z21FunctionStateConfidence.CommandedOnly), new(0x2B, 45, 52, Z21FunctionStateConfidence.CommandedOnly),
        new(0x50, 53, 60, Z21FunctionStateConfidence.CommandedOnly), new(0x51, 61, 68, Z21FunctionStateConfidence.CommandedOnly)];

    /// <summary>Returns command and state limits for a base-station firmware version.</summary>
    public static Z21FunctionCapability ForFirmware(Z21FirmwareVersion firmware) => firmware >= new Z21FirmwareVersion(1, 42)
        ? new(68, 31, true) : firmware >= new Z21FirmwareVersion(1, 24) ? new(28, 28, false) : new(12, 12, false);

    /// <summary>Returns the response group that contains a command function address.</summary>
    public static Z21FunctionGroup GroupFor(int function, Z21FirmwareVersion firmware)
    {
        var capability = ForFirmware(firmware);
        // The upper bound depends on firmware: below 1.24 only F0-F12 are accepted, so F13 throws;
        // from 1.42 up to F68.
        if (function < 0 || function > capability.MaximumCommandFunction) throw new ArgumentOutOfRangeException(nameof(function));
        // Groups cover 0-68 without gaps or overlaps, so every function that passes the range
        // check matches exactly one group and Single does not throw.
        return Groups.Single(group => function >= group.FirstFunction && function <= group.LastFunction);
    }

    /// <summary>Encodes the known bits of one state group; functions without a known state are encoded as off.</summary>
    public static byte EncodeGroup(Z21FunctionGroup group, IReadOnlyDictionary<int, bool> states)
    {
        // Group 0x20 has its own bit layout: F0 sits in bit 4, and F1-F4 sit in bits 0-3.
        if (group.Group == 0x20)
        {
            byte light = 0;
            // For example, F0 and F2 on give 0x10 | 0x02 = 0x12.
            if (states.GetValueOrDefault(0)) light |= 0x10;
            for (int function = 1; function <= 4; function++) if (states.GetValueOrDefault(function)) light |= (byte)(1 << (function - 1));
            return light;
        }
        // In the other groups, bit = function - FirstFunction. For example, F15 in group 0x23
        // (13-20) is bit 2, or 0x04. No group spans more than eight functions, so the shift fits
        // in a byte.
        byte result = 0; for (int function = group.FirstFunction; function <= group.LastFunction; function++)
            if (states.GetValueOrDefault(function)) result |= (byte)(1 << (function - group.FirstFunction));
        return result;
    }
}
