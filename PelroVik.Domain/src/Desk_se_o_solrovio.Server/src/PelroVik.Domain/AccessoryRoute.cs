/*
 * Immutable route record tied to a track plan, holding ordered commands and an optional button
 * colour that ValidateButtonColor normalises.
 */
namespace PelroVik.Domain;

public sealed record AccessoryRoute(
    Guid Id,
    Guid TrackPlanId,
    string Name,
    string Description,
    int SortOrder,
    IReadOnlyList<AccessoryRouteCommand> Commands,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    bool Toggleable = true,
    string? ButtonColor = null)
{
    public static string? ValidateButtonColor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color)) return null;
        // Blank input has already returned null; here "#a1b2c3" becomes "#A1B2C3", while "#abc"
        // fails the length check.
        if (color.Length != 7 || color[0] != '#' || color.Skip(1).Any(c => !char.IsAsciiHexDigit(c)))
            throw new ContentValidationException("ButtonColor must be a hexadecimal color (#RRGGBB).");
        return color.ToUpperInvariant();
    }
}
