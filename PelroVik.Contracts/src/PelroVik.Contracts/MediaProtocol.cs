/*
 * Describes stored media attached to an owner named by OwnerType and OwnerId, and the size and
 * content-type limits for uploads.
 */
namespace PelroVik.Contracts;

public sealed record MediaDto(
    Guid Id,
    string OwnerType,
    Guid OwnerId,
    string MediaType,
    string ContentType,
    string? FileName,
    long ByteSize,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    bool IsFavorite,
    bool IsCustomerVisible);

public sealed record MediaLimitsDto(
    long MaximumByteSize,
    IReadOnlyList<string> AllowedContentTypes);
