/*
 * Immutable value records for uploaded media. MediaData carries the storage key, content type,
 * byte size and pixel size, and each locomotive image and function icon embeds one.
 */
namespace PelroVik.Domain;

public sealed record MediaData(
    string StorageKey,
    string OriginalFileName,
    string ContentType,
    long FileSize,
    int Width,
    int Height);

/// <summary>
/// ImageKey is "main" unless the caller passes another key.
/// </summary>
public sealed record ExternalImageReference(
    string DatabaseId,
    string ImageSha256,
    DateTimeOffset UpdatedAtUtc,
    string ImageKey = "main");

public sealed record LocomotiveImage(
    Guid Id,
    Guid LocomotiveId,
    MediaData Data,
    bool IsPrimary,
    int SortOrder,
    DateTimeOffset CreatedAtUtc,
    ExternalImageReference? ExternalReference = null);

public sealed record CustomFunctionIcon(
    Guid Id,
    Guid RollingStockLibraryId,
    MediaData Data,
    DateTimeOffset CreatedAtUtc);
