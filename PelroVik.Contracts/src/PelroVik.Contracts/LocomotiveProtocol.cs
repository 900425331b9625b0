/*
 * Records for creating, favoriting, listing and paging locomotives. The DTO adds identity,
 * timestamps, flags that mark era, depot and class as custom values, and an optional decoder.
 */
namespace PelroVik.Contracts;

public sealed record LocomotiveRequest(
    string Name,
    string Manufacturer,
    int AddressLength,
    int SpeedSteps,
    int MaximumSpeedKmh,
    string Era,
    string Depot,
    string Class,
    bool HasLight,
    bool HasSmoke,
    int? ShortNumber,
    string? Shortcut,
    string? ColorHex,
    bool IsFavorite,
    decimal Scale);

public sealed record FavoriteRequest(bool IsFavorite);

public sealed record LocomotiveDto(
    Guid Id,
    string Name,
    string Manufacturer,
    int AddressLength,
    int SpeedSteps,
    int MaximumSpeedKmh,
    string Era,
    string Depot,
    string Class,
    bool HasLight,
    bool HasSmoke,
    int? ShortNumber,
    string? Shortcut,
    string? ColorHex,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    bool IsFavorite,
    decimal Scale,
    bool EraIsCustom,
    bool DepotIsCustom,
    bool ClassIsCustom,
    DecoderDto? Decoder);

/// <summary>
/// With Offset and the number of Items, TotalCount tells a client whether matches remain past this
/// page.
/// </summary>
public sealed record LocomotivePageDto(
    IReadOnlyList<LocomotiveDto> Items,
    int TotalCount,
    int Offset,
    int Limit);
