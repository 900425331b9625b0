/*
 * Validates and normalises the name, slug and description shared by content records, throwing
 * ContentValidationException on the first broken rule, and defines the library, track plan and
 * panel records that embed the validated metadata.
 */
using System.Text.RegularExpressions;

namespace PelroVik.Domain;

public sealed class ContentValidationException(string message) : Exception(message);

public sealed partial record ContentMetadata(string Name, string Slug, string Description)
{
    public static ContentMetadata Validate(string? name, string? slug, string? description)
    {
        name = name?.Trim();
        slug = slug?.Trim();
        // A null description becomes empty, so the length check below never sees null.
        description = description?.Trim() ?? "";
        if (string.IsNullOrEmpty(name) || name.Length > 120)
            throw new ContentValidationException("Name must contain 1–120 characters.");
        // An empty slug is derived from the already trimmed name; the result is still checked
        // below, so a name yielding no usable slug still fails.
        if (string.IsNullOrEmpty(slug))
            slug = ContentSlug.FromName(name);
        if (string.IsNullOrEmpty(slug) || slug.Length > 80 || !SlugPattern().IsMatch(slug))
            throw new ContentValidationException("Slug must contain 1–80 lowercase letters, digits or single separating hyphens.");
        if (description.Length > 2000)
            throw new ContentValidationException("Description must not exceed 2000 characters.");
        return new ContentMetadata(name, slug, description);
    }

    public static void ValidateSortOrder(int sortOrder)
    {
        // Both bounds are inclusive: 0 and 1000000 pass, -1 throws.
        if (sortOrder is < 0 or > 1_000_000)
            throw new ContentValidationException("SortOrder must be between 0 and 1000000.");
    }

    /// <summary>
    /// Anchored with \A and \z, so "track-1" matches but "-track", "track--1" and "Track" do not.
    /// </summary>
    [GeneratedRegex(@"\A[a-z0-9]+(?:-[a-z0-9]+)*\z", RegexOptions.CultureInvariant)]
    private static partial Regex SlugPattern();
}

public sealed record RollingStockLibrary(
    Guid Id,
    ContentMetadata Metadata,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

public sealed record TrackPlan(
    Guid Id,
    ContentMetadata Metadata,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

public sealed record TrackPanel(
    Guid Id,
    Guid TrackPlanId,
    ContentMetadata Metadata,
    int SortOrder,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
