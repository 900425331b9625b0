/*
 * Immutable records that carry locomotive image data: a full image entry, a paged search result
 * that wraps an array of those entries, a count for a field and value pair, and a request holding
 * an image URL and title.
 */
namespace PelroVik.Contracts;

/// <summary>
/// Every attribute is a string, even RatedPowerWatts and ModelYear, so any numeric parsing is left
/// to callers.
/// </summary>
public sealed record LocomotiveDatabaseImageDto(
    Guid Id,
    string Source,
    string Title,
    string Description,
    string ImageUrl,
    string ContentType,
    string Category,
    string Catalog,
    string Region,
    string Country,
    string Manufacturer,
    string ModelClass,
    string BuildType,
    string Era,
    string Scale,
    string Gauge,
    string TractionType,
    string WheelArrangement,
    string Operator,
    string Livery,
    string State,
    string Configuration,
    string Addresses,
    string Road,
    string RatedPowerWatts,
    string ModelYear,
    string ProductCode,
    string SourceUrl,
    string SourceItemId,
    string SourceHash,
    string ImportBatchId);

/// <summary>
/// Total is its own field rather than being derived from Items, and Offset and Limit record the
/// window used for the page.
/// </summary>
public sealed record LocomotiveDatabaseSearchDto(
    LocomotiveDatabaseImageDto[] Items,
    int Total,
    int Offset,
    int Limit);

public sealed record LocomotiveDatabaseFacetDto(
    string Field,
    string Value,
    int Count);

public sealed record LocomotiveDatabaseImageRequest(
    string ImageUrl,
    string Title);
