using System;
using System.Text;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Stored decoder configuration for a locomotive.
/// </summary>
/// <param name="Id">Decoder resource id.</param>
/// <param name="LocomotiveId">Owning locomotive id.</param>
/// <param name="Data">Decoder payload.</param>
/// <param name="CreatedAtUtc">Creation timestamp.</param>
/// <param name="UpdatedAtUtc">Last update timestamp.</param>
public sealed record DecoderDto(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("locomotiveId")] Guid LocomotiveId,
    [property: JsonPropertyName("data")] DecoderRequest Data,
    [property: JsonPropertyName("createdAtUtc")] DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("updatedAtUtc")] DateTimeOffset UpdatedAtUtc);
