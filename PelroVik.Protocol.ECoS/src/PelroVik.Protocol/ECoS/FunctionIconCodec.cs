/*
 * Maps an ECoS function description, given either as a numeric icon ID or as a text word, to a
 * display label and an icon key. Numeric IDs are looked up in a fixed table first. Other text is
 * normalized and matched against known words, and unmatched text keeps its trimmed form with the
 * generic icon.
 */
using System.Globalization;

namespace PelroVik.Protocol.ECoS;

/// <summary>Translates native ECoS function descriptions and icon IDs to the GUI vocabulary.</summary>
public static class ECoSFunctionIconCodec
{
    private static readonly IReadOnlyDictionary<int, (string, string)> Known = new Dictionary<int, (string, string)>
    {
        [2] = ("Function", "generic"), [3] = ("Light", "light"), [4] = ("Light", "light"), [5] = ("Light", "light"),
        [7] = ("Sound", "sound"), [32] = ("Coupler", "coupler"), [33] = ("Smoke", "smoke"),
        [34] = ("Pantograph", "pantograph"), [35] = ("High beam", "high-beam"), [36] = ("Bell", "bell"),
        [37] = ("Horn", "horn"), [38] = ("Whistle", "whistle"), [260] = ("Interior light", "interior-light")
    };

    public static (string Label, string Icon) Decode(string description)
    {
        // An ID missing from the table, such as "99", falls through to the word match and ends as
        // ("99", "generic").
        if (int.TryParse(description, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iconId) && Known.TryGetValue(iconId, out var icon)) return icon;
        // Underscores become spaces so "interior_light" matches "interior light"; the fallback
        // label uses the original trimmed text, not this lowercased form.
        var normalized = (description ?? "").Trim().ToLowerInvariant().Replace('_', ' ');
        return normalized switch
        {
            "light" => ("Light", "light"), "sound" => ("Sound", "sound"), "horn" => ("Horn", "horn"),
            "whistle" => ("Whistle", "whistle"), "bell" => ("Bell", "bell"), "panto" or "pantograph" => ("Pantograph", "pantograph"),
            "coupler" => ("Coupler", "coupler"), "smoke" or "steam" => ("Smoke", "smoke"),
            "interior" or "interior light" or "interior lighting" => ("Interior light", "interior-light"),
            "highbeam" or "high beam" => ("High beam", "high-beam"), _ => (string.IsNullOrWhiteSpace(description) ? "Function" : description.Trim(), "generic")
        };
    }
}
