/*
 * Models for importing rolling stock from one uploaded file in two steps. The preview request
 * sends the file as Base64 text. The preview answer returns a ParseToken, a SourceChecksum,
 * diagnostics, and suggested locomotive, decoder and function requests. The apply request then
 * carries the token, a SHA-256 string and the Locomotive, Decoder and Functions requests. The
 * train, locomotive and function Dtos describe parsed entries and keep their field names as they
 * stand.
 */
namespace PelroVik.Contracts.RollingStockImport;

/// <summary>
/// TrainUuid matches by name the TrainUuid on each RollingStockImportLocomotiveDto. LocomotiveCount
/// and OffsetCount are separate counts beside the Locomotives array.
/// </summary>
public sealed class RollingStockImportTrainDto
{ public string TrainUuid { get; init; } = string.Empty; public string Path { get; init; } = string.Empty; public string? Number { get; init; } public string? Name { get; init; } public int LocomotiveCount { get; init; } public int OffsetCount { get; init; } public string[] Locomotives { get; init; } = []; }
/// <summary>
/// Most strings default to empty and only a few are nullable, so absent text arrives as "" rather
/// than null. UseDirectionLeftShunting is the one boolean that defaults to true, so a body omitting
/// it keeps true. Address and ExtendedAddress are strings, and Use28Steps and Use128Steps are
/// independent flags that may both be set or neither.
/// </summary>
public sealed class RollingStockImportLocomotiveDto
{ public string TrainUuid { get; init; } = string.Empty; public string Uuid { get; init; } = string.Empty; public string Name { get; init; } = string.Empty; public string Num { get; init; } = string.Empty; public string? PowerType { get; init; } public string? LocAssetGroup { get; init; } public bool SwitchDirection { get; init; } public bool UseAddress { get; init; } public string Address { get; init; } = string.Empty; public string DecoderName { get; init; } = string.Empty; public string DecoderTypeUuid { get; init; } = string.Empty; public string DecoderAssetGroup { get; init; } = string.Empty; public string Description { get; init; } = string.Empty; public bool UseExtendedAddress { get; init; } public string ExtendedAddress { get; init; } = string.Empty; public double? MaxSpeedKmh { get; init; } public string Org { get; init; } = string.Empty; public string PictureUrl { get; init; } = string.Empty; public int PictureW { get; init; } public int PictureH { get; init; } public DateTimeOffset? ProductionTime { get; init; } public string SoundProject { get; init; } = string.Empty; public bool Use28Steps { get; init; } public bool Use128Steps { get; init; } public bool UseBlueOut { get; init; } public bool UseGreenOut { get; init; } public bool Usealt { get; init; } public string WeightG { get; init; } = string.Empty; public string HighestFunctionUuid { get; init; } = string.Empty; public double BrakeDistance { get; init; } public double PassStationSpeed { get; init; } public bool ManualLocomotive { get; init; } public bool WithLight { get; init; } public bool WithLighta { get; init; } public string TrackGauge { get; init; } = string.Empty; public string[] BaureihenList { get; init; } = []; public bool Usem4 { get; init; } public double UsedDirectionDCCSpeedThreshold { get; init; } public double UsedDirectionMMSpeedThreshold { get; init; } public bool UseDirectionLeftShunting { get; init; } = true; public RollingStockImportFunctionDto[] LocomotiveFunctions { get; init; } = []; }
/// <summary>
/// MomentaryTime is paired with a separate MomentaryTimeUnit int.
/// </summary>
public sealed class RollingStockImportFunctionDto { public int Nr { get; init; } public string Name { get; init; } = string.Empty; public string Description { get; init; } = string.Empty; public string Type { get; init; } = string.Empty; public bool NotPermanent { get; init; } public int IconId { get; init; } public int MomentaryTime { get; init; } public int MomentaryTimeUnit { get; init; } public string Path { get; init; } = string.Empty; public string TypeUuid { get; init; } = string.Empty; public string FileSrcPath { get; init; } = string.Empty; }
public sealed class RollingStockImportDiagnosticDto { public string Category { get; init; } = string.Empty; public string Message { get; init; } = string.Empty; }


/// <summary>
/// Every member has a set accessor and a non-null default, so a partly filled inspection still
/// serializes every field.
/// </summary>
public sealed class RollingStockFileInspectionDto
{
    public string Path { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string FileType { get; set; } = string.Empty;
    public string FileTypeA { get; set; } = string.Empty;
    public string GaugeType { get; set; } = string.Empty;
    public string ScaleType { get; set; } = string.Empty;
    public bool HasFunctions { get; set; }
    public int FunctionCount { get; set; }
}

public sealed class RollingStockFilePreviewRequest
{
    public string FileName { get; set; } = string.Empty;
    public string SoundFileName { get; set; } = string.Empty;
    /// <summary>
    /// Base64 text adds a third to the size: 30,000 file bytes become 40,000 characters.
    /// </summary>
    public string FileContentBase64 { get; set; } = string.Empty;
    public Guid? DigitalSystemId { get; set; }
}

/// <summary>
/// Same members as RollingStockImportPreviewDto, without the train and locomotive lists and with
/// two string maps added. Scope and Complexity have set accessors and stay null until assigned.
/// </summary>
public sealed class RollingStockFilePreviewDto
{
    public string? DetectedDatabaseType { get; init; }
    public Guid? DigitalSystemId { get; init; }
    public string Decision { get; init; } = string.Empty;
    public ImportScope? Scope { get; set; }
    public ImportComplexity? Complexity { get; set; }
    public bool CanApply { get; init; }
    public Guid ParseToken { get; init; }
    public double? ParseConfidence { get; init; }
    public RollingStockImportDiagnosticDto[] Diagnostics { get; init; } = [];
    public LocomotiveRequest SuggestedLocomotive { get; set; } = new();
    public DecoderRequest SuggestedDecoder { get; set; } = new();
    public FunctionRequest[] SuggestedFunctions { get; set; } = [];
    public string? SourceChecksum { get; init; }
    /// <summary>
    /// Both dictionaries start empty through collection expressions and serialize as JSON objects
    /// with string keys and values.
    /// </summary>
    public Dictionary<string, string> KnownDecoderTypes { get; init; } = [];
    public Dictionary<string, string> DigitalSystems { get; init; } = [];
}

/// <summary>
/// Carries the preview's ParseToken and a FileSha256 string. Locomotive, Decoder and Functions
/// default to fresh instances, so none is null when omitted.
/// </summary>
public sealed class RollingStockFileApplyRequest
{
    public string FileName { get; set; } = string.Empty;
    public string DecoderFileName { get; set; } = string.Empty;
    public string SoundFileName { get; set; } = string.Empty;
    public string FileContentBase64 { get; set; } = string.Empty;
    public string DigitalSystemName { get; set; } = string.Empty;
    public string FileSha256 { get; set; } = string.Empty;
    public Guid ParseToken { get; set; }
    public LocomotiveRequest Locomotive { get; set; } = new();
    public DecoderRequest Decoder { get; set; } = new();
    public FunctionRequest[] Functions { get; set; } = [];
}
