/*
 * Shared helpers that check text and colour fields and map enum values to lowercase hyphenated
 * keys and back. Every failure throws ContentValidationException.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace PelroVik.Domain;

public static partial class RollingStockValues {
  /// <summary>
  /// The regex splits only where a lowercase letter meets an uppercase one. "SteamEngine" becomes
  /// "steam-engine", but "DCCSound" becomes "dccsound".
  /// </summary>
  public static string Key<T>(this T value) where T : struct, Enum => WordBoundary().Replace(value.ToString()!, "$1-$2").ToLowerInvariant();
  /// <summary>
  /// Values are cast to nullable, so a missing key yields null and throws instead of silently
  /// returning the enum's default value.
  /// </summary>
  public static T Parse<T>(string key) where T : struct, Enum => Enum.GetValues<T>().Where(v => Key(v) == key).Cast<T?>().FirstOrDefault() ?? throw new ContentValidationException("Invalid " + typeof(T).Name + ".");
  /// <summary>
  /// Null counts as empty, and the length limit applies after trimming.
  /// </summary>
  public static string Text(string? text, string field, int max = 120, bool required = false) { string value = text?.Trim() ?? ""; if (value.Length > max || (required && value.Length == 0)) throw new ContentValidationException($"{field} must contain {(required ? 1 : 0)}..{max} characters."); return value; }
  /// <summary>
  /// The result is uppercased, so "#a1b2c3" is stored as "#A1B2C3".
  /// </summary>
  public static string Color(string? value) { if (value is null || !HexColor().IsMatch(value)) throw new ContentValidationException("SymbolColor must be #RRGGBB."); return value.ToUpperInvariant(); }
  [GeneratedRegex(@"([a-z])([A-Z])", RegexOptions.CultureInvariant)] private static partial Regex WordBoundary();
  [GeneratedRegex(@"\A#[0-9a-fA-F]{6}\z", RegexOptions.CultureInvariant)] private static partial Regex HexColor();
}
