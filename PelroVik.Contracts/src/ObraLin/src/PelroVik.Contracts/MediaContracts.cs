/*
 * Records for the locomotive image database and stored media. A search returns counts by image
 * status and paging values together with one image entry per locomotive; facets pair a value with
 * its count, and limits bound uploads by byte size and pixel dimensions.
 */
namespace PelroVik.Contracts;

/// <summary>
/// ImageState is required text while ImageError and PrimaryImageUrl are nullable.
/// </summary>
public sealed record LocomotiveDatabaseImageDto(
    Guid LocomotiveId,
    string? Name,
    string? RoadName,
    string? Railway,
    string? ManufacturerName,
    string? ManufacturerPrefix,
    string? CategoryOrType,
    string? Subtype,
    string? Gauge,
    string? Scale,
    string? OrderNumber,
    string? Decoder,
    string? Protocol,
    int? AddressFrom,
    int? AddressTo,
    string? FunctionsSummary,
    string? LengthOrTonnage,
    string? Epoch,
    string? ProductionYears,
    string? Specialties,
    string? PrimaryImageUrl,
    string ImageState,
    string? ImageError);

/// <summary>Antwort der frei skalierbaren Datenbank-Collagenbilder.</summary>
public sealed record LocomotiveDatabaseSearchDto(
    string? Filter,
    int TotalLoks,
    int WithImages,
    int NetworkTotal,
    int NetworkReady,
    int Pending,
    int NotImplemented,
    int NotFound,
    int Failed,
    int Offset,
    int Limit,
    int PreferredColumns,
    string IntendedImageSize,
    IReadOnlyList<LocomotiveDatabaseImageDto> Images);

/// <summary>
/// Pairs one facet value with how many entries carry it.
/// </summary>
public sealed record LocomotiveDatabaseFacetDto(string Value, int Count);

public sealed record LocomotiveDatabaseImageRequest(string Url);

/// <summary>
/// SizeBytes is a long, so sizes beyond the int range fit.
/// </summary>
public sealed record MediaDto(
    Guid Id,
    string SourceUrl,
    string ContentType,
    long SizeBytes,
    DateTimeOffset CreatedAt);

/// <summary>
/// MaxUploadBytes is a long while the pixel limits are int.
/// </summary>
public sealed record MediaLimitsDto(
    long MaxUploadBytes,
    int MaxWidthPixel,
    int MaxHeightPixel);
