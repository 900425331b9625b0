/*
 * Writes and reads frame-trace entries as JSON, one entry per string, and turns a sequence of such
 * lines back into frames. Replay deserializes each nonblank line and rebuilds a frame from its
 * RawHex field.
 */
using System.Text.Json;

namespace PelroVik.Protocol.LocoNet;

public static class LocoNetCapture
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Serialize(LocoNetFrameTrace entry)
        => JsonSerializer.Serialize(entry, Options);

    public static LocoNetFrameTrace Deserialize(string json)
        => JsonSerializer.Deserialize<LocoNetFrameTrace>(json, Options) ?? throw new FormatException("Capture line is empty.");

    public static IEnumerable<LocoNetFrame> Replay(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            // Blank lines are skipped. Malformed JSON, JSON null, bad hex or a decoded length
            // outside 2 to 127 bytes throws and ends the enumeration.
            if (string.IsNullOrWhiteSpace(line)) continue;
            var entry = Deserialize(line);
            yield return new LocoNetFrame(Convert.FromHexString(entry.RawHex));
        }
    }
}
