/*
 * Decides addressability: decoder address from 1 to 16383 and a non-blank protocol other than
 * "unknown".
 */
namespace PelroVik.Contracts;

public static class LocomotiveDecoderConfiguration
{
    public static bool CanAddress(LocomotiveDto value)
        => value.DecoderAddress is >= 1 and <= 16383
            && !string.IsNullOrWhiteSpace(value.DecoderProtocol)
            && value.DecoderProtocol != "unknown";
}
