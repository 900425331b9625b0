namespace PelroVik.Domain;

/// <summary>
/// Decoder protocol family supported by the CS3+ command station.
/// Unknown and Other cover values that are not one of the named protocols.
/// </summary>
public enum DecoderProtocol
{
    /// <summary>
    /// Dcc is zero, so a default value is Dcc, not Unknown.
    /// </summary>
    Dcc = 0,
    Mfx,
    Motorola,
    Selectrix,
    Other,
    Unknown,
}
