using System.Globalization;
using System.Text;

namespace PelroVik.Domain;

/// <summary>Derives a URL slug (lowercase letters, digits, single hyphens; at most 80 characters) from a name.</summary>
public static class ContentSlug
{
    public static string FromName(string name)
    {
        // Umlauts and ß are spelled out first, because FormD would otherwise reduce "ä" to "a"
        // plus a mark that gets dropped.
        var text = name.Trim().ToLowerInvariant().Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
        var slug = new StringBuilder();
        foreach (var character in text.Normalize(NormalizationForm.FormD))
        {
            if (char.IsAsciiLetterOrDigit(character)) slug.Append(character);
            else if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            else if (slug.Length > 0 && slug[^1] != '-') slug.Append('-');
        }
        // The cut to 80 comes before the trim, so a cut just after a hyphen leaves no trailing
        // hyphen. The result can be empty.
        return slug.ToString(0, Math.Min(slug.Length, 80)).TrimEnd('-');
    }
}
