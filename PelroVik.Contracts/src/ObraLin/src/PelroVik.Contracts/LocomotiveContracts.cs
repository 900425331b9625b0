/*
 * Records for creating, favoriting, returning and paging locomotives. The request takes nullable
 * fields with a mutable Dictionary and array, while LocomotiveDto exposes read-only collections
 * and adds library, decoder and flag fields that have defaults.
 */
namespace PelroVik.Contracts;

/// <summary>
/// Every field is optional; the trailing library, decoder and function ids default to null.
/// </summary>
public sealed record LocomotiveRequest(
    int? ServerAddress,
    int? LegacyAddress,
    string? Name,
    string? ImageUrl,
    string? DecoderTypeKey,
    string? DecoderTypeDisplayName,
    string? Protocol,
    string? Type,
    Dictionary<string, string>? Characteristics,
    string? Notes,
    Guid? RollingStockLibraryId = null,
    Guid? DecoderId = null,
    int[]? FunctionIds = null);

public sealed record FavoriteRequest(bool Favorite);

/// <summary>
/// Trailing parameters default when omitted: Favorite and Archived false, Poles 2,
/// FacingDirectionInModel 1, and both function lists null.
/// </summary>
public sealed record LocomotiveDto(
    Guid Id,
    int? ServerAddress,
    int? LegacyAddress,
    string? Name,
    string? ImageUrl,
    string? DecoderTypeKey,
    string? DecoderTypeDisplayName,
    string? Protocol,
    string? Type,
    IReadOnlyDictionary<string, string> Characteristics,
    Guid? RollingStockLibraryId,
    string? RollingStockModel,
    string? SourceMfx,
    string? ManufacturerPrefix,
    Guid? DecoderId,
    string? DecoderModel,
    IReadOnlyList<int> FunctionIds,
    string? Notes,
    bool Favorite = false,
    int Poles = 2,
    int FacingDirectionInModel = 1,
    bool Archived = false,
    int[]? UnboundFunctions = null,
    IReadOnlyList<int>? MappedFunctionSixteenIds = null);

/// <summary>
/// Items holds one page while TotalCount, Offset and Limit describe its place in the whole; each
/// histogram dictionary defaults to null.
/// </summary>
public sealed record LocomotivePageDto(
    IReadOnlyList<LocomotiveDto> Items,
    int TotalCount,
    int Offset,
    int Limit,
    Dictionary<string, int>? HistogramRoadName = null,
    Dictionary<string, int>? HistogramRailway = null,
    Dictionary<string, int>? HistogramManufacturerName = null,
    Dictionary<string, int>? HistogramManufacturerPrefix = null,
    Dictionary<string, int>? HistogramCategoryOrType = null,
    Dictionary<string, int>? HistogramProtocol = null);
