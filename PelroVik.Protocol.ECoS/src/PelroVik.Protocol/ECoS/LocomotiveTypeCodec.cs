namespace PelroVik.Protocol.ECoS;

/// <summary>Maps native locomotive type words to the values used by the mlc-rail GUI.</summary>
public static class ECoSLocomotiveTypeCodec
{
    public static string Decode(string value)
    {
        var normalized = (value ?? "").Trim().ToUpperInvariant();
        // Checks run in order and the first match wins. Any word containing LOCO_TYPE_E counts as
        // electric; null or unmatched words give "other".
        if (normalized.Contains("LOCO_TYPE_E", StringComparison.Ordinal) || normalized is "E" or "ELECTRIC") return "electric";
        if (normalized.Contains("DIESEL", StringComparison.Ordinal) || normalized == "D") return "diesel";
        if (normalized.Contains("STEAM", StringComparison.Ordinal) || normalized == "S") return "steam";
        return "other";
    }
}
