/*
 * Immutable record describing a collection with its library id, member count and timestamps.
 */
namespace PelroVik.Contracts;

public sealed record class CollectionDto(
    Guid Id,
    Guid RollingStockLibraryId,
    string Name,
    string Description,
    int SortOrder,
    int MemberCount,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
