/*
 * Holds the editable locomotive fields and a stored form that adds identity, library, timestamps,
 * decoder settings and a visual block. LocomotiveDto inherits every editable property, and
 * ToRequest copies them back out so an edited DTO can be sent as a plain request. Smaller records
 * carry a favorite flag and image links.
 */
namespace PelroVik.Contracts;

public record LocomotiveRequest
{
    /// <summary>
    /// String fields start as empty text, not null; LocomotiveType is the only nullable string
    /// here.
    /// </summary>
    public string Name { get; set; } = "";
    public string ShortName { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string RailwayCompany { get; set; } = "";
    public string RoadNumber { get; set; } = "";
    public string Description { get; set; } = "";
    public int? LengthMm { get; set; }
    public string Scale { get; set; } = "unknown";
    public bool Favorite { get; set; }
    public bool Active { get; set; } = true;
    public int SortOrder { get; set; }
    public string? LocomotiveType { get; set; } = "unknown";
    public string VisualType { get; set; } = "standard-symbol";
    public string SymbolKey { get; set; } = "electric-classic";
    public string SymbolColor { get; set; } = "#368B73";
}

public sealed record LocomotiveDto : LocomotiveRequest
{
    public Guid Id { get; init; }
    public Guid RollingStockLibraryId { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public string? DecoderProtocol { get; init; }
    public int? DecoderAddress { get; init; }
    public int? DecoderSpeedSteps { get; init; }
    /// <summary>
    /// The arguments repeat the request's VisualType, SymbolKey and SymbolColor defaults, so an
    /// unset DTO's visual block matches its own default fields.
    /// </summary>
    public LocomotiveVisualDto Visual { get; init; } = new("standard-symbol", "electric-classic", "#368B73", null);

    /// <summary>
    /// Builds a new base LocomotiveRequest rather than returning this, because record equality
    /// includes the runtime type. Id, timestamps, decoder values and Visual are dropped.
    /// </summary>
    public LocomotiveRequest ToRequest()
    {
        return new LocomotiveRequest
        {
            Name = Name,
            ShortName = ShortName,
            Manufacturer = Manufacturer,
            Model = Model,
            RailwayCompany = RailwayCompany,
            RoadNumber = RoadNumber,
            Description = Description,
            LengthMm = LengthMm,
            Scale = Scale,
            Favorite = Favorite,
            Active = Active,
            SortOrder = SortOrder,
            LocomotiveType = LocomotiveType,
            VisualType = VisualType,
            SymbolKey = SymbolKey,
            SymbolColor = SymbolColor
        };
    }
}

public sealed record FavoriteRequest(bool Favorite);

/// <summary>
/// Url is non-nullable; ThumbnailUrl may be absent.
/// </summary>
public sealed record ImageReferenceDto(
    Guid Id,
    string Url,
    string? ThumbnailUrl);
