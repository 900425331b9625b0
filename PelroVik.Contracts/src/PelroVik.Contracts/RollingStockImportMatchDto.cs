/*
 * Holds a locomotive's id and name, with decoder protocol and address that may be absent.
 */
namespace PelroVik.Contracts;

public sealed record RollingStockImportMatchDto(
    Guid LocomotiveId,
    string Name,
    string? DecoderProtocol,
    int? DecoderAddress);
