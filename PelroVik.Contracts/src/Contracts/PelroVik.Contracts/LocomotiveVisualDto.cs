using System;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Resolved image metadata for a view layer.
/// </summary>
/// <param name="Type">Semantic image type, for example OfficialImage.</param>
/// <param name="SymbolKey">Resolved renderer symbol key.</param>
/// <param name="SymbolColor">Resolved symbol color.</param>
/// <param name="PrimaryImage">Best matching image reference.</param>
public sealed record LocomotiveVisualDto(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("symbolKey")] string SymbolKey,
    [property: JsonPropertyName("symbolColor")] string SymbolColor,
    [property: JsonPropertyName("primaryImage")] ImageReferenceDto? PrimaryImage);
