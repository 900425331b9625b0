/*
 * Immutable records describing locomotive image entries, each with optional per-picture variants,
 * and a search result that pairs a list of those entries with a separate total and optional
 * value/count facet lists.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Omitted trailing arguments default to a null preview URL, an image key of "main" and a null
/// picture list.
/// </summary>
public sealed record LocomotiveDatabaseImageDto(
    string Id,
    int Version,
    string Name,
    string RailwayCompany,
    string RailwayCompanyCode,
    string ModelName,
    string RoadNumber,
    string Manufacturer,
    string VehicleType,
    string CountryCode,
    string ImageUrl,
    string ImageSha256,
    DateTimeOffset UpdatedAtUtc,
    string? PreviewImageUrl = null,
    string ImageKey = "main",
    IReadOnlyList<LocomotiveDatabasePictureDto>? Images = null);

public sealed record LocomotiveDatabasePictureDto(
    string Key,
    string Label,
    int Version,
    string ImageUrl,
    string PreviewImageUrl,
    string ImageSha256,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Total is passed in separately, so it need not equal Items.Count; each facet list stays null
/// unless supplied.
/// </summary>
public sealed record LocomotiveDatabaseSearchDto(
    IReadOnlyList<LocomotiveDatabaseImageDto> Items,
    int Total,
    IReadOnlyList<LocomotiveDatabaseFacetDto>? CountryFacets = null,
    IReadOnlyList<LocomotiveDatabaseFacetDto>? RailwayCompanyFacets = null,
    IReadOnlyList<LocomotiveDatabaseFacetDto>? VehicleTypeFacets = null);

public sealed record LocomotiveDatabaseFacetDto(
    string Value,
    int Count);
