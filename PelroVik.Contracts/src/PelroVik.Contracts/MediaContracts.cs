/*
 * Records for media metadata, media size limits, search results for locomotive database images,
 * and function templates, all carried as JSON. The request records keep their identifiers and
 * modification stamps out of the payload through JsonIgnore.
 */
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record MediaDto(
    Guid MediaId,
    string? Filename,
    string MediaType,
    string MimeType,
    long Length,
    int? Width,
    int? Height,
    string Sha256,
    DateTimeOffset CreatedAt,
    DateTimeOffset MediaModifiedAt);

public sealed record MediaLimitsDto(
    int MaximumWidth,
    int MaximumHeight,
    int MaximumPreviewWidth,
    int MaximumPreviewHeight);

/// <summary>
/// Each image pairs a thumbnail MediaDto with a full-size MediaDto.
/// </summary>
public sealed record LocomotiveDatabaseImageDto(
    string ImageId,
    MediaDto Thumbnail,
    MediaDto Full,
    string[] Roles,
    string[] ViewTags,
    string[] Aspects,
    string License);

/// <summary>
/// Uses the same paging fields as LocomotivePageDto and adds ActiveArticleCount.
/// </summary>
public sealed record LocomotiveDatabaseSearchDto(
    LocomotiveDatabaseImageDto[] Images,
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    int ActiveArticleCount);

public sealed record LocomotiveDatabaseFacetDto(string Value, int Count);

/// <summary>
/// Content and MimeType may both be null. When Content is present, it is written as a base64
/// string.
/// </summary>
public sealed record LocomotiveDatabaseImageRequest(
    [property: JsonIgnore] Guid? MediaId,
    byte[]? Content,
    string? MimeType,
    MediaDto? ExpectedMedia,
    string Actor,
    [property: JsonIgnore] DateTimeOffset? MediaModifiedAt);

/// <summary>
/// The values in Definitions are typed object, so each one is serialized according to its runtime
/// type.
/// </summary>
public sealed record FunctionTemplateRequest(
    [property: JsonIgnore] Guid TemplateId,
    string Name,
    IReadOnlyDictionary<string, object?> Definitions,
    string Actor);

public sealed record FunctionTemplateDto(
    Guid TemplateId,
    string Name,
    IReadOnlyDictionary<string, object?> Definitions,
    DateTimeOffset CreatedAt,
    DateTimeOffset ModifiedAt);

public sealed record ApplyFunctionTemplateRequest(string Actor, string? ClientId = null);
