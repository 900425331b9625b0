/*
 * Request record naming one locomotive database image, with an optional key.
 */
namespace PelroVik.Contracts;

public sealed record LocomotiveDatabaseImageRequest(
    string ImageId,
    string? ImageKey = null);
