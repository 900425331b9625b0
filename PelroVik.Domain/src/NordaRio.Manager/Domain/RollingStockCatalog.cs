/*
 * Fixed bilingual lookup tables of locomotive symbols and function icons, where each entry gives a
 * key, a category and English and German display names. Both lists are built once when the type is
 * initialised and are exposed as read-only wrappers, so callers cannot add or replace entries
 * through them. The lookup methods match keys by exact, case-sensitive string comparison and never
 * return null. An unknown key falls back to a default entry instead.
 */
namespace PelroVik.Domain;

/// <summary>
/// Key is what callers store and look up, and Category groups the icons to match the section
/// comments in FunctionIcons.
/// </summary>
public sealed record CatalogEntry(string Key, string Category, string DisplayName, string DisplayNameDe);

public static class RollingStockCatalog
{
    /// <summary>
    /// Holds a single placeholder entry, which is therefore also the fallback that Symbol returns
    /// for any key.
    /// </summary>
    public static IReadOnlyList<CatalogEntry> Symbols { get; } =
        Array.AsReadOnly(new[] {
            new CatalogEntry("electric-classic", "unknown", "Locomotive placeholder", "Lok-Platzhalter")
        });

    /// <summary>
    /// Keys must stay unique for lookups to be predictable. Exactly one entry must keep the key
    /// "generic" because FunctionIcon depends on it.
    /// </summary>
    public static IReadOnlyList<CatalogEntry> FunctionIcons { get; } =
        Array.AsReadOnly(new[]
        {
            // Light
            new CatalogEntry("light", "light", "Light", "Licht"),
            new CatalogEntry("headlight", "light", "Headlight", "Spitzenlicht"),
            new CatalogEntry("rear-light", "light", "Rear light", "Schlusslicht"),
            new CatalogEntry("cab-light", "light", "Cab light", "Führerstandslicht"),
            new CatalogEntry("interior-light", "light", "Interior light", "Innenbeleuchtung"),
            new CatalogEntry("high-beam", "light", "High beam", "Fernlicht"),
            new CatalogEntry("marker-light", "light", "Marker lights", "Markierungslicht"),

            // Sound
            new CatalogEntry("sound", "sound", "Sound", "Sound"),
            new CatalogEntry("mute", "sound", "Mute", "Stumm"),
            new CatalogEntry("volume", "sound", "Volume", "Lautstärke"),

            // Acoustic
            new CatalogEntry("horn", "acoustic", "Horn", "Horn"),
            new CatalogEntry("horn-high", "acoustic", "High horn", "Horn · Hoch"),
            new CatalogEntry("horn-low", "acoustic", "Low horn", "Horn · Tief"),
            new CatalogEntry("whistle", "acoustic", "Whistle", "Pfeife"),
            new CatalogEntry("bell", "acoustic", "Bell", "Glocke"),
            new CatalogEntry("announcement", "acoustic", "Announcement", "Ansage"),

            // Vehicle
            new CatalogEntry("pantograph", "vehicle", "Pantograph", "Pantograph"),
            new CatalogEntry("pantograph-front", "vehicle", "Front pantograph", "Pantograph · Vorn"),
            new CatalogEntry("pantograph-rear", "vehicle", "Rear pantograph", "Pantograph · Hinten"),
            new CatalogEntry("coupler", "vehicle", "Coupler", "Kupplung"),
            new CatalogEntry("coupler-front", "vehicle", "Front coupler", "Kupplung · Vorn"),
            new CatalogEntry("coupler-rear", "vehicle", "Rear coupler", "Kupplung · Hinten"),
            new CatalogEntry("doors", "vehicle", "Doors", "Türen"),
            new CatalogEntry("doors-left", "vehicle", "Left doors", "Türen · Links"),
            new CatalogEntry("doors-right", "vehicle", "Right doors", "Türen · Rechts"),
            new CatalogEntry("fan", "vehicle", "Fan", "Lüfter"),

            // Operation
            new CatalogEntry("shunting", "operation", "Shunting", "Rangiergang"),
            new CatalogEntry("slow-speed", "operation", "Slow speed", "Langsamfahrt"),
            new CatalogEntry("brake", "operation", "Brake", "Bremse"),
            new CatalogEntry("brake-release", "operation", "Brake release", "Bremse lösen"),
            new CatalogEntry("engine", "operation", "Engine", "Motor"),
            new CatalogEntry("engine-start", "operation", "Start engine", "Motor starten"),
            new CatalogEntry("engine-stop", "operation", "Stop engine", "Motor stoppen"),

            // Steam
            new CatalogEntry("steam", "steam", "Steam", "Dampf"),
            new CatalogEntry("smoke", "steam", "Smoke", "Rauch"),
            new CatalogEntry("coal", "steam", "Coal", "Kohle"),
            new CatalogEntry("water", "steam", "Water", "Wasser"),
            new CatalogEntry("blower", "steam", "Blower", "Hilfsbläser"),
            new CatalogEntry("injector", "steam", "Injector", "Injektor"),

            // Other
            new CatalogEntry("aux", "other", "Auxiliary", "Zusatzfunktion"),
            new CatalogEntry("function", "other", "Function", "Funktion"),
            new CatalogEntry("generic", "other", "Generic function", "Allgemeine Funktion"),
            new CatalogEntry("telex", "other", "Uncoupling", "Entkuppeln"),
            new CatalogEntry("sanding", "other", "Sanding", "Sanden"),
        });

    /// <summary>
    /// Returns the first entry whose key matches, or else the last list entry. For example,
    /// Symbol("diesel") finds nothing and yields the electric-classic placeholder. A null key
    /// matches nothing and also falls back.
    /// </summary>
    public static CatalogEntry Symbol(string key) =>
        Symbols.FirstOrDefault(s => s.Key == key) ?? Symbols[^1];

    /// <summary>
    /// Unlike Symbol, this finds its fallback by key rather than by position, so reordering
    /// FunctionIcons does not change which entry is returned for an unknown key.
    /// </summary>
    public static CatalogEntry FunctionIcon(string key)
    {
        // The comparison is ordinal and case-sensitive, so "Horn" misses "horn" and ends in the
        // fallback.
        var e = FunctionIcons.FirstOrDefault(s => s.Key == key);
        // Single throws if "generic" is missing or duplicated, so renaming or removing that entry
        // turns every unknown-key lookup into an exception.
        if (e is null)
            e = FunctionIcons.Single(s => s.Key == "generic");
        return e;
    }
}
