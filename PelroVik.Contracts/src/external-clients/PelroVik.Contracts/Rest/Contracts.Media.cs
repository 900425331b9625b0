/*
 * Describes media items and the media limits exposed to clients; MediaLimitsDto offers a single
 * shared instance built from the MediaContentRules values.
 */
using System;

namespace PelroVik.Contracts;

public sealed record MediaDto(
    Guid Id,
    string FileName,
    string SuggestedFileName,
    MediaOwnerKind OwnerKind,
    Guid OwnerId,
    MediaKind MediaKind,
    string ContentType,
    string Source,
    long? Size,
    string? Width,
    string? Height,
    DateTime? LastUsedAt,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    string Url,
    bool TemplateReferenced = false);

public sealed record MediaLimitsDto(
    long MaximumUploadBytes,
    int MaximumFilesPerOwner,
    long MaximumFilesPerOwnerBytes,
    long ExternalDownloadTimeoutSeconds)
{
    /// <summary>
    /// Initialized once and returned on every access. The download timeout is cast from
    /// TotalSeconds to long, which truncates, so 30.9 seconds becomes 30.
    /// </summary>
    public static MediaLimitsDto Fixed { get; } = new(
        MediaContentRules.MaximumUploadBytes,
        MediaContentRules.MaximumFilesPerOwner,
        MediaContentRules.MaximumFilesPerOwnerBytes,
        (long)MediaContentRules.ExternalDownloadTimeout.TotalSeconds);
}
