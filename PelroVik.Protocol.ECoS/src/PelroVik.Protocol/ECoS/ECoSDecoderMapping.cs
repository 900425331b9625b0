namespace PelroVik.Protocol.ECoS;

/// <summary>Lossy-but-tolerant translation from an ECoS protocol word to the mlc-rail vocabulary.</summary>
public sealed record ECoSDecoderMapping(string ObraLinProtocol, int SpeedSteps);

/// <summary>Decoder protocol codec for the raw wire word used by <c>control[PROT]</c>.</summary>
public static class ECoSDecoderProtocolCodec
{
    /// <summary>
    /// Null, case and surrounding blanks are tolerated. Unrecognised words map to "unknown" with 0
    /// speed steps instead of throwing.
    /// </summary>
    public static ECoSDecoderMapping Decode(string value) => (value ?? "").Trim().ToUpperInvariant() switch
    {
        "DCC14" => new("dcc", 14),
        "DCC28" => new("dcc", 28),
        "DCC128" => new("dcc", 128),
        "MM14" => new("motorola", 14),
        "MM27" => new("motorola", 27),
        "MM28" => new("motorola", 28),
        "SX32" or "SX" or "SELECTRIX" => new("selectrix", 31),
        _ => new("unknown", 0)
    };
}
