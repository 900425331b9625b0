/*
 * Turns roster text into locomotive records in one forward pass. Parse gathers the indented
 * key=value lines of each lokomotive block, with their nested function entries, into dictionaries.
 * Build then maps each finished block to a record and derives its protocol, loc ID and mfx SID.
 * Number reads every numeric field, whether decimal or 0x-prefixed hex.
 */
using System.Globalization;

namespace PelroVik.Protocol.MarklinCan;

/// <summary>One function of a roster locomotive (<c>.funktionen</c>: number, type, duration; -1 = momentary).</summary>
public sealed record MarklinRosterFunction(int Number, int Type, int Duration);

/// <summary>One locomotive of the station's roster file (<c>lokomotive.cs2</c>, CONFIG_DATA "loks").</summary>
public sealed record MarklinRosterLocomotive(
    string Name,
    uint LocId,
    MarklinLocomotiveProtocol Protocol,
    int Address,
    uint? MfxUid,
    ushort? Sid,
    int Symbol,
    int? SpeedSteps,
    IReadOnlyList<MarklinRosterFunction> Functions)
{
    /// <summary>Stable reference: <c>mfx:&lt;UID&gt;</c> for mfx locomotives, otherwise protocol and address.</summary>
    public string ExternalReference => Protocol == MarklinLocomotiveProtocol.Mfx && MfxUid is { } uid
        ? $"mfx:{uid:x8}"
        : $"{Protocol.ToString().ToLowerInvariant()}:{Address}";
}

/// <summary>Parses the Märklin roster file (<c>[lokomotive]</c> sections with <c>.key=value</c> lines).</summary>
public static class MarklinRosterCodec
{
    /// <summary>Parses every <c>lokomotive</c> block.</summary>
    public static IReadOnlyList<MarklinRosterLocomotive> Parse(string text)
    {
        var result = new List<MarklinRosterLocomotive>();
        Dictionary<string, string>? current = null;
        List<Dictionary<string, string>> functions = [];
        // Flush stores the open block, if there is one, and starts a fresh function list; it runs
        // at each block start, at each unindented line and at the end of the text.
        void Flush()
        {
            if (current is not null) result.Add(Build(current, functions));
            current = null;
            functions = [];
        }
        foreach (var raw in text.Split('\n'))
        {
            // Trimming a trailing carriage return lets CRLF files parse the same way as LF files.
            var line = raw.TrimEnd('\r');
            if (line == "lokomotive") { Flush(); current = []; continue; }
            // Only indented lines belong to a block, so a blank line or any other unindented line,
            // such as a section header, ends it.
            if (line.Length == 0 || line[0] != ' ') { Flush(); continue; }
            if (current is null) continue;
            var trimmed = line.Trim();
            // Each .funktionen line opens a new function entry, and the ..key lines that follow
            // fill it.
            if (trimmed == ".funktionen") { functions.Add([]); continue; }
            var separator = trimmed.IndexOf('=');
            if (separator < 0) continue;
            var key = trimmed[..separator];
            var value = trimmed[(separator + 1)..];
            // The two-dot test must come before the one-dot test, because ..nr also starts with a
            // dot; for example ' ..nr=3' stores nr=3 in the latest function, while ' .name=BR 01'
            // stores name on the locomotive.
            if (key.StartsWith("..", StringComparison.Ordinal))
            {
                if (functions.Count > 0) functions[^1][key[2..]] = value;
            }
            else if (key.StartsWith('.')) current[key[1..]] = value;
        }
        Flush();
        return result;
    }

    private static MarklinRosterLocomotive Build(Dictionary<string, string> values, List<Dictionary<string, string>> functions)
    {
        var type = values.GetValueOrDefault("typ", "").ToLowerInvariant();
        // The protocol is chosen by the prefix of the lower-cased typ value, so a missing typ
        // gives Unknown.
        var protocol = type.StartsWith("mfx", StringComparison.Ordinal) ? MarklinLocomotiveProtocol.Mfx
            : type.StartsWith("mm", StringComparison.Ordinal) ? MarklinLocomotiveProtocol.Motorola
            : type.StartsWith("dcc", StringComparison.Ordinal) ? MarklinLocomotiveProtocol.Dcc
            : type.StartsWith("sx", StringComparison.Ordinal) ? MarklinLocomotiveProtocol.Selectrix
            : MarklinLocomotiveProtocol.Unknown;
        var address = (int)(Number(values, "adresse") ?? 0);
        // An explicit uid wins; otherwise the ID is encoded from protocol and address, and Encode
        // throws ArgumentOutOfRangeException for Motorola, mfx or DCC when the address is missing
        // (0) or out of range.
        var locId = (uint?)Number(values, "uid") ??
            (protocol is MarklinLocomotiveProtocol.Unknown or MarklinLocomotiveProtocol.Selectrix
                ? 0u : MarklinLocomotiveAddressCodec.Encode(protocol, address));
        var mfx = protocol == MarklinLocomotiveProtocol.Mfx;
        // For mfx the SID falls back to the low 14 bits of the loc ID, so loc ID 0x4005 gives SID
        // 5. Other protocols get no UID or SID, and functions without nr are skipped.
        return new MarklinRosterLocomotive(
            values.GetValueOrDefault("name", ""),
            locId,
            protocol,
            address,
            mfx ? (uint?)Number(values, "mfxuid") : null,
            mfx ? (ushort)(Number(values, "sid") ?? (locId & 0x3FFF)) : null,
            (int)(Number(values, "symbol") ?? -1),
            (int?)Number(values, "fahrstufen"),
            [.. functions.Where(value => value.ContainsKey("nr")).Select(value => new MarklinRosterFunction(
                (int)Number(value, "nr")!.Value, (int)(Number(value, "typ") ?? 0), (int)(Number(value, "dauer") ?? 0)))]);
    }

    private static long? Number(Dictionary<string, string> values, string key)
    {
        if (!values.TryGetValue(key, out var text)) return null;
        text = text.Trim();
        // Values starting with 0x, in any case, are read as hex, so 0x4005 gives 16389; a value
        // that is present but unparsable throws instead of taking a default.
        var parsed = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.TryParse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex) ? hex : (long?)null
            : long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : null;
        return parsed ?? throw new MarklinCanProtocolException($"Roster value .{key}={text} is not a number.");
    }
}
