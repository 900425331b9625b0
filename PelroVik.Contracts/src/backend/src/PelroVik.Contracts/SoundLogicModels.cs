/*
 * Stateless helpers for the simulator and sound features. They resolve element codes and sizes
 * from the static texture catalogs and derive default state names. They also normalize names,
 * filter sound locomotives, compute a listener direction, and build stable keys and color indices.
 */
using System.Numerics;
using System.Text;

namespace PelroVik.Contracts;

public static class SimulatorLogic
{
    /// <summary>
    /// The texture named default, or an unnamed one, is preferred; otherwise the first texture is
    /// used, and First throws if there is none. Width is capped at 121 and height is not, so a 160
    /// by 40 rendering returns (121, 40).
    /// </summary>
    public static (int Width, int Height) DirectionalElementSize(SimulatorTrackElementKind kind)
    {
        var textures = TrackPanelTextureCatalog.Textures[kind];
        var texture = textures.FirstOrDefault(item => item.Name is null or "default") ?? textures.First();
        var (width, height) = TrackPanelTextureCatalog.RenderedSize(texture, DrawingFeatureCatalog.TigConversionScale);
        return (Math.Min(width, 121), height);
    }

    /// <summary>
    /// Control codes are tried first, so a code present in both maps resolves to its control-code
    /// kind. On failure kind stays Straight as set by TryParseControlCode, because the texture loop
    /// assigns only on a match.
    /// </summary>
    public static bool TryParseElementCode(string code, out SimulatorTrackElementKind kind)
    {
        if (TryParseControlCode(code, out kind))
        {
            return true;
        }

        foreach (var candidate in Enum.GetValues<SimulatorTrackElementKind>())
        {
            if (TrackPanelTextureCatalog.Codes.TryGetValue(candidate, out var value) &&
                string.Equals(value, code, StringComparison.OrdinalIgnoreCase))
            {
                kind = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches ignore case and follow enum order, so the first matching kind wins. No match returns
    /// false with Straight.
    /// </summary>
    public static bool TryParseControlCode(string code, out SimulatorTrackElementKind kind)
    {
        foreach (var candidate in Enum.GetValues<SimulatorTrackElementKind>())
        {
            if (TrackPanelTextureCatalog.ControlCodes.TryGetValue(candidate, out var value) &&
                string.Equals(value, code, StringComparison.OrdinalIgnoreCase))
            {
                kind = candidate;
                return true;
            }
        }

        kind = SimulatorTrackElementKind.Straight;
        return false;
    }

    /// <summary>
    /// The listed kinds, and any kind with a directional texture named default, get the state
    /// default. Others get the lower-cased enum name, for example straight. The texture lookup runs
    /// only for kinds outside the list.
    /// </summary>
    public static string DefaultTigState(SimulatorTrackElementKind kind) =>
        kind is SimulatorTrackElementKind.SignalBlock or
            SimulatorTrackElementKind.CrossingPanel or
            SimulatorTrackElementKind.Station or
            SimulatorTrackElementKind.AxleCounter or
            SimulatorTrackElementKind.TrackJoint ||
        SimulatorDirectionalTextures.TryGet(kind, "default", out _)
            ? "default"
            : kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Uses a fixed list only and never consults textures; unlike DefaultTigState it also includes
    /// points, occupation signals, speed banners and driver control switches.
    /// </summary>
    public static string DefaultRouteState(SimulatorTrackElementKind kind) =>
        kind is SimulatorTrackElementKind.SignalBlock or
            SimulatorTrackElementKind.CrossingPanel or
            SimulatorTrackElementKind.Station or
            SimulatorTrackElementKind.Point or
            SimulatorTrackElementKind.AxleCounter or
            SimulatorTrackElementKind.TrackOccupationSignal or
            SimulatorTrackElementKind.SpeedBanner or
            SimulatorTrackElementKind.DriverControlSwitch or
            SimulatorTrackElementKind.TrackJoint
                ? "default"
                : kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Takes the control code, else the texture code, and returns the size of the TigElements entry
    /// with detail name default whose CtrlCode matches ignoring case. A kind with no code or no
    /// match gets (1, 1).
    /// </summary>
    public static (int X, int Y) TigDefaultControlSize(SimulatorTrackElementKind kind)
    {
        var codes = TrackPanelTextureCatalog.ControlCodes.TryGetValue(kind, out var value)
            ? [value]
            : TrackPanelTextureCatalog.Codes.TryGetValue(kind, out var textureCode)
                ? [textureCode]
                : Array.Empty<string>();
        return SimulatorTextureCatalog.TigElements.FirstOrDefault(item =>
                item.DetailName == "default" && codes.Contains(item.CtrlCode, StringComparer.OrdinalIgnoreCase)) is { } element
            ? (element.Width, element.Height)
            : (1, 1);
    }

    /// <summary>
    /// Only kinds with a control code are looked up; the kind-specific default element wins over
    /// the element for the code alone. Anything else gives (1, 1).
    /// </summary>
    public static (int Width, int Height) DirectionalControlSize(SimulatorTrackElementKind kind)
    {
        var element = TrackPanelTextureCatalog.ControlCodes.TryGetValue(kind, out var code)
            ? SimulatorTextureCatalog.CtrlElement(kind, "default") ?? SimulatorTextureCatalog.CtrlElement(code)
            : null;
        return element is null ? (1, 1) : (element.Width, element.Height);
    }

    /// <summary>
    /// Null becomes empty. Each character that is neither a letter or digit nor in U+0600 to U+06FF
    /// becomes an underscore, and then the outer underscores are trimmed. "  Signal-Block 2 " gives
    /// signal_block_2, and inner runs stay, so a--b gives a__b.
    /// </summary>
    public static string NormalizeElementName(string? value)
    {
        var raw = (value ?? string.Empty).Trim().ToLowerInvariant();
        return string.Concat(raw.Select(character =>
            char.IsLetterOrDigit(character) ||
            (character >= '\u0600' && character <= '\u06FF')
                ? character
                : '_')).Trim('_');
    }

    /// <summary>
    /// Null filters are skipped. A non-null empty collection list, or a decoder list of only blank
    /// strings, yields an empty set that lets nothing through. Decoder matching ignores case, and
    /// input order is kept.
    /// </summary>
    public static IReadOnlyList<SoundLocomotiveCandidate> FilterSoundPool(
        IEnumerable<SoundLocomotiveCandidate> locomotives,
        IEnumerable<Guid>? collectionIds = null,
        IEnumerable<string>? decoderTypes = null)
    {
        var collections = collectionIds is null ? null : new HashSet<Guid>(collectionIds);
        var decoders = decoderTypes?.Where(value => !string.IsNullOrWhiteSpace(value)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        return locomotives
            .Where(locomotive => locomotive.HasSoundFunction)
            .Where(locomotive => collections is null || locomotive.CollectionIds.Any(collections.Contains))
            .Where(locomotive => decoders is null || decoders.Contains(locomotive.DecoderType))
            .ToList();
    }

    /// <summary>
    /// The direction runs from the second-to-last to the last point when those two differ. A single
    /// point points back toward the origin. No points, or equal last two points, give negative Z.
    /// </summary>
    public static Vector3 SoundListenerDirection(IReadOnlyList<Vector3> cameraPoints, bool firstPerson)
    {
        if (cameraPoints.Count > 1 && cameraPoints[^1] != cameraPoints[^2])
        {
            return Vector3.Normalize(cameraPoints[^1] - cameraPoints[^2]);
        }

        if (cameraPoints.Count == 1)
        {
            return Vector3.Normalize(firstPerson ? -cameraPoints[0] : Vector3.Zero - cameraPoints[0]);
        }

        return -Vector3.UnitZ;
    }

    /// <summary>
    /// Trailing spaces and NUL characters are dropped, only ASCII letters are upper-cased, and a
    /// slash joins the two parts. "Roco  " with "br 218" gives ROCO/BR 218, and two empty parts
    /// give /.
    /// </summary>
    public static string ManufacturerRosterKey(ReadOnlySpan<char> manufacturer, ReadOnlySpan<char> rosterNumber)
    {
        var manufacturerLength = LengthWithoutTrailingSpace(manufacturer);
        var rosterLength = LengthWithoutTrailingSpace(rosterNumber);
        var builder = new StringBuilder(manufacturerLength + 1 + rosterLength);

        foreach (var character in manufacturer[..manufacturerLength])
        {
            builder.Append(char.IsAsciiLetter(character) ? char.ToUpperInvariant(character) : character);
        }

        builder.Append('/');

        foreach (var character in rosterNumber[..rosterLength])
        {
            builder.Append(char.IsAsciiLetter(character) ? char.ToUpperInvariant(character) : character);
        }

        return builder.ToString();
    }

    /// <summary>
    /// A colorCount of 1 or less returns 0, which avoids dividing by zero. The hash wraps on
    /// overflow and is reduced as unsigned, so the index lies between 0 and colorCount - 1 and
    /// ignores casing. Key a with 5 colors: 17 * 31 + 97 = 624, and 624 % 5 = 4.
    /// </summary>
    public static int CollectionColorIndexForKey(string collectionKey, int colorCount)
    {
        if (colorCount <= 1)
        {
            return 0;
        }

        unchecked
        {
            var hash = 17;

            foreach (var character in collectionKey)
            {
                hash = (hash * 31) + char.ToLowerInvariant(character);
            }

            return (int)((uint)hash % (uint)colorCount);
        }
    }

    /// <summary>
    /// A value made up only of spaces and NUL characters gives 0.
    /// </summary>
    private static int LengthWithoutTrailingSpace(ReadOnlySpan<char> value)
    {
        var length = value.Length;

        while (length > 0 && value[length - 1] is ' ' or (char)0)
        {
            length--;
        }

        return length;
    }
}
