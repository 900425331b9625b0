/*
 * Turns an ECoS accessory's protocol, base or extended addresses, symbol and state into decoder
 * addresses and per-address output values. Ports builds an ordered list of (address, green)
 * outputs and returns null when Protocol does not recognize the accessory's protocol. Addresses
 * keeps the first two or four entries of that list. Decode picks output indices from the
 * symbol/state pair and looks them up in the same list.
 */
using System.Globalization;

namespace PelroVik.Protocol.ECoS;

/// <summary>Protocol and decoder address of one accessory port.</summary>
public readonly record struct ECoSAccessoryPort(string Protocol, int Address);

/// <summary>Shared mapping layer between logical accessory states and ECoS bursts.</summary>
public static class ECoSAccessoryOutputs
{
    /// <summary>Converts an ECoS protocol identifier to the mlc-rail decoder vocabulary.</summary>
    public static string? Protocol(string value) => value.ToUpperInvariant() switch
    {
        "DCC" => "dcc",
        "MM" or "MOT" or "MOTOROLA" => "motorola",
        _ => null
    };

    /// <summary>Ordered decoder addresses used by an accessory.</summary>
    public static IReadOnlyList<int> Addresses(ECoSAccessory accessory)
        => Ports(accessory) is { } ports
            ? [.. ports.Take(accessory.Symbol is 2 or 4 ? 4 : 2).Select(static p => p.Address).Distinct()]
            : [];

    /// <summary>Decodes a two-/four-output burst into exact logical output values.</summary>
    public static IReadOnlyDictionary<int, bool> Decode(ECoSAccessory accessory)
    {
        var ports = Ports(accessory);
        // Symbols 2 and 4 drive two outputs at once, and any other symbol drives one; for example,
        // symbol 2 with state 1 gives indices 0 and 3, which with base address 10 become {10:
        // green, 11: red}.
        var outputs = (accessory.Symbol, accessory.State) switch
        {
            (2, 0) or (4, 0) => new[] { 0, 2 },
            (2, 1) or (4, 3) => new[] { 0, 3 },
            (2, 2) or (4, 2) => new[] { 1, 2 },
            (4, 1) => new[] { 1, 3 },
            (_, 0) => new[] { 0 },
            (_, 1) => new[] { 1 },
            _ => Array.Empty<int>()
        };
        // An empty result covers an unknown protocol, an unmapped state, or a pattern that needs
        // more outputs than were listed, such as a four-output pattern on two extended entries.
        if (ports is null || outputs.Length == 0 || outputs.Any(i => i >= ports.Length))
            return new Dictionary<int, bool>();
        var values = new Dictionary<int, bool>();
        foreach (var outputIndex in outputs)
        {
            var (address, green) = ports[outputIndex];
            // Two outputs that give one address opposite colours make the whole result empty; a
            // repeat with the same colour is simply stored once.
            if (values.TryGetValue(address, out var previous) && previous != green)
                return new Dictionary<int, bool>();
            values[address] = green;
        }
        return values;
    }

    private static (int Address, bool Green)[]? Ports(ECoSAccessory accessory)
    {
        if (Protocol(accessory.Protocol) is null) return null;
        if (accessory.ExtendedAddresses.Count == 0)
        {
            // A base address A yields A green, A red, A+1 green and A+1 red, in that order, so
            // indices 0 to 3 line up with the switch above.
            return accessory.Address > 0
                ? [(accessory.Address, true), (accessory.Address, false),
                   (accessory.Address + 1, true), (accessory.Address + 1, false)]
                : null;
        }
        var values = new List<(int Address, bool Green)>();
        foreach (var raw in accessory.ExtendedAddresses)
        {
            var text = raw.Trim();
            // Each entry must be digits followed by g or r in either case, for example "12g"
            // becomes (12, green); NumberStyles.None rejects signs, and one bad entry discards the
            // whole list.
            if (text.Length < 2 || char.ToLowerInvariant(text[^1]) is not ('g' or 'r')
                || !int.TryParse(text[..^1], NumberStyles.None, CultureInfo.InvariantCulture, out var address)
                || address < 1) return null;
            values.Add((address, char.ToLowerInvariant(text[^1]) == 'g'));
        }
        return values.ToArray();
    }
}
