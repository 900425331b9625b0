using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Paged locomotive result returned by the API list endpoint.
/// </summary>
/// <param name="Items">Locomotives in the requested page.</param>
/// <param name="Total">Total number of matching locomotives.</param>
/// <param name="LibraryTotal">Total number of locomotives in the user's library.</param>
/// <param name="FavoriteCount">Total number of favorite locomotives in the user's library.</param>
/// <param name="Page">Requested 1-based page number.</param>
/// <param name="PageSize">Requested page size.</param>
public sealed record LocomotivePageDto(
    [property: JsonPropertyName("items")] IReadOnlyList<LocomotiveDto> Items,
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("libraryTotal")] int LibraryTotal,
    [property: JsonPropertyName("favoriteCount")] int FavoriteCount,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("pageSize")] int PageSize);
