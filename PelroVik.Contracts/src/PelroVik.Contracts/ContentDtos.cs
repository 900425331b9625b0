/*
 * Declares immutable positional records that carry locomotive, decoder, function, collection,
 * media, image-search and track-drawing data. A locomotive record nests lists of decoders and
 * functions, plus optional media. A page record wraps a list of locomotives together with its
 * counts. The records hold no logic beyond what the compiler generates for records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace PelroVik.Contracts;

/// <summary>
/// Media defaults to null, so a locomotive can be built without media. Record equality compares
/// list members by reference, not by their contents.
/// </summary>
public sealed record LocomotiveDto(Guid Id, string Name, string CatalogNumber, string Manufacturer, int DccAddress, int? MpiuAddress, string Protocol, int Speed, string Direction, bool Favorite, bool Active, Guid ActiveCollectionId, string? ActiveCollectionName, IReadOnlyList<DecoderDto> Decoders, IReadOnlyList<FunctionDto> Functions, IReadOnlyList<MediaDto>? Media = null);
/// <summary>
/// TotalCount is stored separately and is not derived from Items.Count.
/// </summary>
public sealed record LocomotivePageDto(IReadOnlyList<LocomotiveDto> Items, int TotalCount, int PageNumber, int PageSize);
public sealed record DecoderDto(Guid Id, string Name, string Type, int MaximumSpeed, int StartupDuration, bool Enabled);
public sealed record FunctionDto(Guid Id, int FunctionNumber, string Name, string? ShortName, string Type, string States, string InitialState, string PreferredSupport, int? PlaybackCount, bool? AutoSwitchOff, int Duration, IReadOnlyList<string> Categories);
public sealed record CollectionDto(Guid Id, string Name, bool IsDefault, Guid? BaseLocomotiveId, int CatalogVersion, int LocomotiveCount);
public sealed record MediaDto(string Id, string FileName, string ContentType, long SizeBytes, long OriginalSizeBytes, int? ThumbnailWidthPixels, int? ThumbnailHeightPixels, int Order, bool Selected, string Url);
public sealed record LocomotiveDatabaseImageDto(string ImagePath, string FileName, long SizeBytes, string CatalogDereWin, string CatalogDereMac, string? ModelNumber);
public sealed record LocomotiveDatabaseSearchDto(string Query, int ImageCount, int TotalCount, IReadOnlyList<LocomotiveDatabaseImageDto> Images);
public sealed record LocomotiveDatabaseFacetDto(string Value, int Count);

public sealed record LocomotiveDatabaseImageRequest(string ImagePath);

public sealed record TrackPanelDrawingDto(
    IReadOnlyList<TrackElementDto> Elements,
    IReadOnlyList<TrackConnectionDto> Connections);
