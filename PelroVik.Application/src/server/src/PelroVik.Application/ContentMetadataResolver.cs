/*
 * Validates content metadata and finds a free slug through the caller's exists check, appending
 * -2, -3 and so on until that check says the slug is unused.
 */
using System.Globalization;
using PelroVik.Domain;

namespace PelroVik.Application;

internal static class ContentMetadataResolver
{
    internal static async Task<ContentMetadata> ResolveAsync(string name, string? slug, string? description,
        Func<string, Task<bool>> exists)
    {
        var metadata = ContentMetadata.Validate(name, slug, description);
        var stem = metadata.Slug;
        var suffix = 2;
        while (await exists(metadata.Slug))
        {
            // An explicitly given slug is never changed, so a clash is an error.
            if (!string.IsNullOrWhiteSpace(slug)) throw ContentException.DuplicateSlug();
            var tail = "-" + suffix.ToString(CultureInfo.InvariantCulture);
            // For an 80-character stem and "-2", the stem keeps 78 characters, loses trailing
            // hyphens, then gains "-2".
            metadata = metadata with { Slug = stem[..Math.Min(stem.Length, 80 - tail.Length)].TrimEnd('-') + tail };
            suffix++;
        }
        return metadata;
    }
}
