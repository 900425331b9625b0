/*
 * A colour value with hex formatting and parsing. Parsing always yields an alpha of 255, and
 * formatting leaves alpha out.
 */
using System.Globalization;

namespace PelroVik.Contracts;

public readonly record struct Rgb(byte Red, byte Green, byte Blue, byte Alpha = 255)
{
    /// <summary>
    /// For example, Rgb(255, 0, 16) formats as #FF0010.
    /// </summary>
    public string ToHex() => $"#{Red:X2}{Green:X2}{Blue:X2}";

    /// <summary>
    /// Accepts surrounding whitespace, an optional leading # and exactly six hex digits in either
    /// case, so " #0a0B0c " yields 10, 11, 12. Null, blank or wrong input returns false with the
    /// default colour.
    /// </summary>
    public static bool TryParseHex(string value, out Rgb color)
    {
        color = default;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        if (text.StartsWith('#'))
        {
            text = text[1..];
        }

        if (text.Length != 6 ||
            !byte.TryParse(text[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var red) ||
            !byte.TryParse(text[2..4], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var green) ||
            !byte.TryParse(text[4..6], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var blue))
        {
            return false;
        }

        color = new Rgb(red, green, blue);
        return true;
    }
}
