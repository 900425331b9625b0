using System;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Auto-generated catalog row.
/// </summary>
/// <param name="Key">Stable catalog key.</param>
/// <param name="Category">Catalog category, Train or Wag.</param>
/// <param name="Type">Specific rolling stock type.</param>
/// <param name="DisplayName">English display name.</param>
/// <param name="DisplayNameDe">German display name.</param>
/// <param name="Url">Renderer symbol URL.</param>
public sealed record CatalogEntryDto(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("displayNameDe")] string DisplayNameDe,
    [property: JsonPropertyName("url")] string Url);
