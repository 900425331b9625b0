namespace PelroVik.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// Geometriedaten und Metadaten eines Gleisbildeintrags. 
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record TrackElementRequest(
    Guid Id, 
    string ElementType, 
    double X, 
    double Y, 
    double Width,
    double Height, 
    double RotationDegrees,
    int LayerOrder,
    int ZOrder,
    Guid? LocomotiveId,
    Guid? AccessoryId,
    Guid? FeedbackDigitalUid,
    TrackGraphicConfiguration GraphicConfiguration);

/// <summary>
/// Transportobjekt eines persistenten Gleisbildeintrags. 
/// </summary>
public sealed record TrackElementDto(
    TrackElementRequest Data,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Geometriedaten und Metadaten eines globalen Gleisbildzeichnungsüberschreibungseintrags. 
/// </summary>
[method: JsonConstructor]
public sealed record TrackPanelRequest(
    Guid Id,
    string ElementType,
    string ElementKey,
    LocLocalProjectionParameters? LocationConversionParameters,
    TrackGraphicConfiguration GraphicConfiguration);

/// <summary>
/// Transportobjekt eines persistente globalen Gleisbildzeichnungsüberschreibungseintrags. 
/// </summary>
public sealed record TrackPanelDto(
    TrackPanelRequest Data,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc)
{
    /// <summary>
    /// Identität der globalen Gleisbildzeichnung.
    /// </summary>
    public Guid Id => Data.Id;
}

/// <summary>
/// Repräsentation einer Sammlung aus Gleiselementen, mit konstanter Größe (z.B. Drehscheibe oder Gleisdreieck);
/// Einzel-Gleiselemente sind für sich ebenfalls Plan-Elemente 
/// </summary>
public sealed record TrackPlanDto(
    Guid Id,
    string Name,
    double MinX,
    double MinY,
    double MaxX,
    double MaxY)
{
    /// <summary>
    /// True whenever MinX does not exceed MaxX, including equal bounds, so a zero-width extent
    /// counts as constrained. For example, MinX 0 and MaxX 120 gives true, 5 and 5 gives true, and
    /// 10 and 2 gives false. The value is computed from the bounds on every read and is never
    /// stored. If either bound is NaN, the comparison is false, so the property is false. Infinite
    /// bounds in ascending order still give true, so the result says nothing about whether the
    /// extent is finite. System.Text.Json writes public read-only properties by default, so this
    /// flag appears in serialized output next to the four bounds. Deserialization binds only the
    /// constructor parameters, so an incoming value for this name cannot set it.
    /// </summary>
    public bool FullyConstrainedX => MinX <= MaxX;
    /// <summary>
    /// Works the same way as the X check and is evaluated on its own, so a plan can be constrained
    /// on one axis and not the other. For example, MinY -40 and MaxY 0 gives true while MinX 10 and
    /// MaxX 2 still gives false on X. Callers that need a well-ordered rectangle must check both
    /// flags.
    /// </summary>
    public bool FullyConstrainedY => MinY <= MaxY;
}

/// <summary>Payload für statische Bibliotheksbeiträge ohne individuellen Zustand.</summary>
/// <param name="Name">Anzeigename des Beitrags.</param>
/// <param name="Description">Optionale fachliche Beschreibung.</param>
/// <param name="CreatorDisplayName">Namentliche Formgebung für den Ersteller des Beitrags.</param>
/// <param name="SponsorDisplayName">Namentliche Formgebung für den Unterstützter, nur relevant für registrierte Sponsoren.</param>
public record LibraryDto(
    Guid Id,
    string ContentKind,
    string Name,
    string? Description,
    string CreatorUserId,
    string CreatorDisplayName,
    string? SponsorUserId,
    string? SponsorDisplayName,
    decimal? AmountUsd,
    string Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc
);

/// <summary>
/// Primäres global statisches Transportobjekt eines Arbeitsplanqlts.
/// </summary>
public sealed record SetupDto(
    Guid Id,
    string Name,
    TrackGraphicConfiguration GraphicConfiguration,
    TrackElementDto[] TrackElements,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc
) : LibraryDto(
    Id,
    "rail_plan",
    Name,
    null,
    Guid.Empty.ToString(),
    string.Empty,
    null,
    null,
    null,
    "active",
    CreatedAtUtc,
    UpdatedAtUtc
);

/// <summary>
/// Transportobjekt des in der globalen Arbeitsentwurfsdatenquelle angezeigten Plans.
/// </summary>
/// <param name="ActivationState">Erfasster Ladezustand der globalen Arbeitsentwurfsdatenquelle</param>
/// <param name="SetupId">Identität des ltzten explizit aktivierten Portalzustands; oder <see langword="null"/>.</param>
public sealed record ActiveSetupResponse(
    SetupDto Setup,
    string ActivationState,
    Guid? SetupId);

/// <summary>
/// Eingabepayload des Fahrzeugs.
/// </summary>
public sealed record LocomotiveRequest( 
    Guid? Id,                    
    string Name,                        
    int? Address,
    string? ModelUid,
    ModellbahnstandardBylineDto? Modellbahnstandard,         
    string? Content,          
    CruisingSpeedDto? CruisingSpeed,                 
    ClassificationSpeedDto? ClassificationSpeed,    
    bool IsFavorite,      
    string[] FeedbackDigitals,           
    bool EndDecoderRequested,         
    string? EndDecoderAuthorityKm,         
    string? EndDecoderUsageKm,       
    string[] Tags,         
    string[] FunctionTemplateIds,
    FunctionRequest[] Functions);

/// <summary>
/// Eingabepayload für Dekoderdaten eines Fahrzeugs.
/// </summary>
public sealed record DecoderRequest(
    string Manufacturer,
    string? ManufacturerReference,
    string ProtocolType,
    string ProtocolVersion,
    string? CvData,
    string? Url,
    string? Notes
); 

/// <summary>
/// Dekoder-Transportobjekt des Fahrzeugs
/// </summary>
public sealed record DecoderDto(
    DecoderRequest Data,
    Guid Id,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc
);

/// <summary>
/// Transportobjekt einer Fahrzeugkatalogzeile
/// </summary>
public sealed record CatalogEntryDto(
    Guid? Id,
    Guid? GalleryMediaId,
    string Name,
    string ManufacturerName,
    string? TypeDesignation,
    string? CatalogReference,
    string? CatalogUrl,
    string? Information,
    decimal Abhaengigkeit,
    int BodyLengthMillimeters,
    int BodyHeightMillimeters,
    int BodyWeightGrams,
    int MotorCapacityMilliamperes,
    double RatedSpeedKilometersPerHour,
    int MaximumTractiveForceNewtons,
    double AccelerationRate,
    double BrakingAcceleration,
    int BrakingPath,
    double MotorVoltageMinimum,
    double MotorVoltageMaximum,
    double TestVoltage,
    double TopSpeedTrack,
    double TopSpeedCar,
    double TopSpeedCarManufacturerAverage,
    double RetardationThreshold,
    int? PowerConsumptionDefaultTestCurveStartPercent,
    bool HasPowerConsumptionData,
    double? CurrentDefaultTestCurveStartKilometersPerHour,
    bool HasCurrentConsumptionData,
    LocomotiveDatabaseImageDto[] Images
);

/// <summary>
/// Transportobjekt eines Paginierungsausschnitts des Fahrzeugkataloges
/// </summary>
public sealed record LocomotivePageDto(
    CatalogEntryDto[] Entries,
    int Limit,
    int Offset,
    int? TotalCount,
    bool? HasMore
);

/// <summary>
/// Transportobjekt einer Funktion.
/// </summary>
public sealed record FunctionDto(
    Guid Id,
    int Number,
    string Name,
    string? Group
);

/// <summary>
/// Eingabepayload einer Funktion.
/// </summary>
public sealed record FunctionRequest(
    Guid? Id,
    int Number,
    string Name,
    string? Group
); 

/// <summary>
/// Transportobjekt eines Fahrzeugs.
/// </summary>
public sealed record LocomotiveDto(
    LocomotiveRequest Data,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Mediaeingabepayload.
/// </summary>
public sealed record MediaDto(
    Guid Id,
    string ContentKind,
    Guid OwnerId,
    string FileName,
    string ContentType,
    long SizeBytes,
    string Sha256,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc
);

/// <summary>
/// Schutzhülle des Eingabeobjekts für dateibasierte Multipart-Übertragung.
/// </summary>
/// <param name="OwnerId">Identität des Besitzers.</param>
public sealed record LocomotiveDatabaseImageRequest(Guid OwnerId);

/// <summary>
/// Factory-Vorbelegungsdaten (Zierdaten) im Server.
/// </summary>
public sealed record LocomotiveDatabaseImageDto(Uri Data, Uri? ThumbnailUrl, Uri? PreviewUrl, string Credits, string? Name, string MimeType, bool Decoration, LocomotiveDatabaseFacetDto[] Facets);

/// <summary>
/// Repräsentation einer Benennung mit möglicher Zugehörigkeit für Suchrefinement.
/// </summary>
public sealed record LocomotiveDatabaseFacetDto(string Name, string Kind = "Category");

/// <summary>
/// Vorkonfigurator des Beispielentwurfs; gebunden an den Fahrzeug-Kat.
/// </summary>
public sealed record LocomotiveDatabaseSearchDto(string? ManufacturerName, string? Type, string? Address, int? BodyLengthMillimeters, int? BodyHeightMillimeters, int? BodyWeightGrams, int? MotorCapacityMilliamperes, double? RatedSpeedKilometersPerHour, int? MaximumTractiveForceNewtons, double? AccelerationRate, double? BrakingAcceleration);

/// <summary>
/// Eingabepayload für Funktionsvorlage.
/// </summary>
public sealed record FunctionTemplateRequest(
        Guid? Id,
        string Name,
        string? Description,
        bool HasUserModifications,
        FunctionRequest[] Functions);

/// <summary>   
///   Tranportobject einer voreingestellten Funktionsvorlage.
/// </summary>
public sealed record FunctionTemplateDto(
    Guid Id,
    string Name,
    string? Description,
    bool HasUserModifications,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    FunctionDto[] Functions);

/// <summary>
/// Eingabepayload für Funktionsvorlage.
/// </summary>
public sealed record ApplyFunctionTemplateRequest(string TemplateName);
