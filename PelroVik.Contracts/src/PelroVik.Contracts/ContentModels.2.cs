/*
 * Defines the request, response and DTO shapes exchanged as JSON, as immutable positional records
 * whose constructor parameters become the serialized properties. It also declares a
 * source-generated serializer context that registers these records, together with many other
 * contract types from the same namespace, under web-style naming. Callers pass the context, or one
 * of its generated type-info properties, to System.Text.Json so that serialization uses
 * compile-time metadata. Adding a new contract type therefore also needs a matching
 * JsonSerializable entry at the end.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Query may be null, while the author and tag filters are non-nullable arrays. LastRevision is a
/// long alongside PageSize, in the same way that the page and library DTOs below return a long
/// Revision.
/// </summary>
public sealed record ContentRequest(string? Query, string[] Authors, string[] Tags, int PageSize, long LastRevision);

/// <summary>
/// PublicLanValues is typed string?[], so individual entries may be null as well as the outer
/// values. The control port is nullable but the backend port is not, so BackendPortValue always
/// serializes as a number.
/// </summary>
public sealed record MobileRegistrationDefaults(
    string?[] PublicLanValues,
    string? ControlPublicValue,
    string? BackendPublicValue,
    int? ControlPortValue,
    int BackendPortValue,
    string Recommendation);

/// <summary>
/// Tables reuses BackupTableCountDto, which is not registered directly in the context. It gets
/// serialization metadata because it is reachable through this record.
/// </summary>
public sealed record BackupPreviewDto(
    string Application,
    string Version,
    DateTimeOffset CreatedAt,
    DateTimeOffset ApplicationUpdatedAt,
    BackupTableCountDto[] Tables);

/// <summary>
/// The property-level attribute makes BackupArchiveJsonConverter handle Archive in place of
/// System.Text.Json's default byte[] handling, which writes a base64 string.
/// </summary>
public sealed record BackupRestoreRequest([property: JsonConverter(typeof(BackupArchiveJsonConverter))] byte[] Archive);

public sealed record BackupRestoreResult(string Message);

/// <summary>
/// Carries a success flag beside the message, whereas BackupRestoreResult carries only a message.
/// </summary>
public sealed record BackupClientResult(bool Success, string Message);

/// <summary>
/// Record equality here is by value, because every member is a scalar, string or Guid.
/// </summary>
public sealed record UserDto(Guid Id, string Username, bool IsAdministrator);

/// <summary>
/// Password is nullable on this request but non-nullable in UserLoginRequest.
/// </summary>
public sealed record UserRequest(string Username, string? Password, bool IsAdministrator);

public sealed record UserLoginRequest(string Username, string Password);

public sealed record UserSessionDto(UserDto User, string Token, DateTimeOffset ExpiresAt);

/// <summary>
/// PublicKey has no converter attribute, so it uses the default byte[] encoding, a base64 string,
/// unlike the two byte arrays in SponsoringLicenseRequest.
/// </summary>
public sealed record SponsoringDto(Guid Id, string Licensee, string? LicenseNumber, byte[] PublicKey);

/// <summary>
/// Both byte arrays go through Base64JsonConverter instead of the default byte[] handling. Like
/// every record with array members, equality compares array references, not contents.
/// </summary>
public sealed record SponsoringLicenseRequest(
    [property: JsonConverter(typeof(Base64JsonConverter))] byte[] License,
    [property: JsonConverter(typeof(Base64JsonConverter))] byte[] PrivateKey);

/// <summary>
/// Activated is null when the result carries no activated license. Messages is always an array.
/// </summary>
public sealed record SponsoringLicenseResult(SponsoringDto? Activated, string[] Messages);

public sealed record SponsoringAdminStatus(SponsoringDto? ActiveLicense, bool PrivateKeyCustomized, bool FactoryPrivateKeyAvailable);

/// <summary>
/// Every limit is nullable, so a missing value stays distinguishable from zero. The same limit
/// fields appear again on TrackPlanDto.
/// </summary>
public sealed record TrackPanelRequest(
    string Name,
    string Description,
    string? Accessories,
    int? MaxTrainLength,
    int? MaxManualDrivingSpeed,
    double? MaxElectricPower,
    double? MaxCurrent,
    int? MinimalBendedTrainSpeed);

public sealed record SetupRequest(string Name, string Description, Guid TrackPanelId, bool Activate);

public sealed record ActivateSetupRequest(Guid SetupId);

/// <summary>
/// TrackPanels uses TrackPanelDto, which is registered separately as an array type in the context.
/// </summary>
public sealed record LibraryDto(long Revision, TrackPanelDto[] TrackPanels, SetupDto[] Setups);

/// <summary>
/// Repeats the panel fields from TrackPanelRequest and adds an Id, a long Version and the Drawing
/// payload.
/// </summary>
public sealed record TrackPlanDto(
    Guid Id,
    string Name,
    string Description,
    string? Accessories,
    int? MaxTrainLength,
    int? MaxManualDrivingSpeed,
    double? MaxElectricPower,
    double? MaxCurrent,
    int? MinimalBendedTrainSpeed,
    long Version,
    TrackPanelDrawingDto Drawing);

/// <summary>
/// TrackPanelName sits beside TrackPanelId, so a client can show the panel without a second lookup.
/// </summary>
public sealed record SetupDto(
    Guid Id,
    string Name,
    string Description,
    Guid TrackPanelId,
    string TrackPanelName,
    bool IsActive,
    DateTimeOffset ActivatedAt,
    DateTimeOffset LastModifiedAt);

/// <summary>
/// Either member can be null, for example when no setup is active.
/// </summary>
public sealed record ActiveSetupResponse(SetupDto? ActiveSetup, TrackPlanDto? TrackPlan);

public sealed record SystemStatus(bool LibraryExists);

/// <summary>
/// Address is text here, while DecoderDto below holds an int address. Functions is nullable text
/// rather than a FunctionDto array.
/// </summary>
public sealed record LocomotiveRequest(
    string Name,
    string Description,
    string Address,
    string Protocol,
    string? Flags,
    int MaxSpeed,
    int MaxSpeedReverse,
    float SpeedForKmh,
    string? Functions);

public sealed record FavoriteRequest(bool Favorite);

/// <summary>
/// Favorite is bool?, so null serializes as JSON null, which stays distinct from false.
/// </summary>
public sealed record LocomotiveDto(
    Guid Id,
    string Name,
    string Description,
    string Address,
    string Protocol,
    string? Flags,
    int MaxSpeed,
    int MaxSpeedReverse,
    float SpeedForKmh,
    bool? Favorite,
    string? Functions,
    Guid? DefaultDigitalSystemId,
    DateTimeOffset LastModifiedAt);

/// <summary>
/// TotalCount is unsigned and separate from the array length, so it can exceed Locomotives.Length
/// when only one page is returned.
/// </summary>
public sealed record LocomotivePageDto(long Revision, LocomotiveDto[] Locomotives, uint TotalCount);

public sealed record DecoderRequest(string Address, string Protocol);

/// <summary>
/// Under the web defaults, numbers may also be read from JSON strings, so a quoted Address still
/// deserializes.
/// </summary>
public sealed record DecoderDto(int Address, string Protocol);

/// <summary>
/// OffDuration is a uint, so negative JSON values fail to deserialize. Decoders is a DecoderDto
/// array.
/// </summary>
public sealed record FunctionRequest(
    int TargetNumber,
    string? Label,
    bool Analog,
    uint OffDuration,
    bool ToggleNumberGroup,
    DecoderDto[] Decoders);

/// <summary>
/// Same members as FunctionRequest. The empty body adds nothing beyond the positional properties.
/// </summary>
public sealed record FunctionDto(
    int TargetNumber,
    string? Label,
    bool Analog,
    uint OffDuration,
    bool ToggleNumberGroup,
    DecoderDto[] Decoders)
{
}

/// <summary>
/// MembershipCounts is bool?, so null, true and false are three distinct states on the wire.
/// </summary>
public sealed record CollectionRequest(
    string Name, string Description, string? Color, bool IsSpecial, string? SpecialKey, bool? MembershipCounts);

/// <summary>
/// LocomotiveCount is a long count carried alongside the collection's own fields.
/// </summary>
public sealed record CollectionDto(
    Guid Id,
    string Name,
    string Description,
    string? Color,
    bool IsSpecial,
    string? SpecialKey,
    bool? MembershipCounts,
    long LocomotiveCount);

/// <summary>
/// Both arrays are nullable, so a request can carry locomotive IDs, group IDs, both or neither.
/// </summary>
public sealed record MembershipRequest(Guid[]? LocomotiveIds, Guid[]? GroupIds);

/// <summary>
/// Width, Height and SizeBytes are non-nullable, so they always appear as numbers, even for entries
/// with an ExternalUrl or EmbedHtml.
/// </summary>
public sealed record MediaDto(
    Guid Id,
    Guid OwnerId,
    string Kind,
    string MimeType,
    string FileName,
    string? ExternalUrl,
    string? EmbedHtml,
    string? ThumbnailPath,
    int Width,
    int Height,
    long SizeBytes,
    bool HasContent,
    DateTimeOffset CreatedAt,
    DateTimeOffset LastModifiedAt);

/// <summary>
/// Both byte limits are longs, and the request limit is separate from the upload limit.
/// </summary>
public sealed record MediaLimitsDto(long MaxUploadBytes, long MaxRequestBytes, string[] AllowedMimeTypes);

/// <summary>
/// Id is a string here, not a Guid as in LocomotiveDatabaseSearchDto, and every descriptive field
/// except Content is nullable.
/// </summary>
public sealed record LocomotiveDatabaseImageDto(
    string Id,
    string Content,
    string? Shorttext,
    string? Brand,
    string? Category,
    string? Country,
    string? Epoche,
    string? Type,
    string? Supertype,
    string? Gauge,
    string? Scale,
    string? Mobilestation,
    string? Home);

public sealed record LocomotiveDatabaseSearchDto(Guid Id, string Name, string? FileName, string? ThumbnailPath);

/// <summary>
/// One facet value with its long count. The context registers the array form for lists of facets.
/// </summary>
public sealed record LocomotiveDatabaseFacetDto(string Value, long Count);

public sealed record LocomotiveDatabaseImageRequest(string? Query);

// JsonSerializerDefaults.Web gives camelCase property names, case-insensitive matching on read and
// numbers readable from strings. Only the types listed below, and types reachable from them, get
// generated metadata, accessed through the generated Default instance. JsonDocument and object are
// registered so that untyped payloads can pass through. A value typed as object is written using
// metadata for its runtime type, so that type must also be known to the context.
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(ContentRequest))]
[JsonSerializable(typeof(FeedbackDiagnosticsSnapshot))]
[JsonSerializable(typeof(MobileRegistrationDefaults))]
[JsonSerializable(typeof(BackupPreviewDto))]
[JsonSerializable(typeof(BackupRestoreRequest))]
[JsonSerializable(typeof(BackupRestoreResult))]
[JsonSerializable(typeof(BackupClientResult))]
[JsonSerializable(typeof(UserDto))]
[JsonSerializable(typeof(UserDto[]))]
[JsonSerializable(typeof(LoginUserDto[]))]
[JsonSerializable(typeof(UserRequest))]
[JsonSerializable(typeof(UserLoginRequest))]
[JsonSerializable(typeof(UserSessionDto))]
[JsonSerializable(typeof(SponsoringDto))]
[JsonSerializable(typeof(SponsoringLicenseRequest))]
[JsonSerializable(typeof(SponsoringLicenseResult))]
[JsonSerializable(typeof(SponsoringAdminStatus))]
[JsonSerializable(typeof(TrackPanelRequest))]
[JsonSerializable(typeof(SetupRequest))]
[JsonSerializable(typeof(ActivateSetupRequest))]
[JsonSerializable(typeof(LibraryDto))]
[JsonSerializable(typeof(LibraryDto[]))]
[JsonSerializable(typeof(TrackPlanDto))]
[JsonSerializable(typeof(TrackPlanDto[]))]
[JsonSerializable(typeof(TrackPanelDto[]))]
[JsonSerializable(typeof(SetupDto))]
[JsonSerializable(typeof(SetupDto[]))]
[JsonSerializable(typeof(ActiveSetupResponse))]
[JsonSerializable(typeof(SystemStatus))]
[JsonSerializable(typeof(JsonDocument))]
[JsonSerializable(typeof(object))]
[JsonSerializable(typeof(LocomotiveRequest))]
[JsonSerializable(typeof(FavoriteRequest))]
[JsonSerializable(typeof(LocomotiveDto))]
[JsonSerializable(typeof(LocomotivePageDto))]
[JsonSerializable(typeof(CatalogEntryDto[]))]
[JsonSerializable(typeof(DecoderRequest))]
[JsonSerializable(typeof(DecoderDto))]
[JsonSerializable(typeof(FunctionRequest))]
[JsonSerializable(typeof(FunctionDto))]
[JsonSerializable(typeof(FunctionDto[]))]
[JsonSerializable(typeof(CollectionRequest))]
[JsonSerializable(typeof(CollectionDto))]
[JsonSerializable(typeof(CollectionDto[]))]
[JsonSerializable(typeof(MembershipRequest))]
[JsonSerializable(typeof(Guid[]))]
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(MediaDto))]
[JsonSerializable(typeof(MediaDto[]))]
[JsonSerializable(typeof(MediaLimitsDto))]
[JsonSerializable(typeof(LocomotiveDatabaseImageDto))]
[JsonSerializable(typeof(LocomotiveDatabaseImageDto[]))]
[JsonSerializable(typeof(LocomotiveDatabaseSearchDto))]
[JsonSerializable(typeof(LocomotiveDatabaseFacetDto))]
[JsonSerializable(typeof(LocomotiveDatabaseFacetDto[]))]
[JsonSerializable(typeof(LocomotiveDatabaseImageRequest))]
[JsonSerializable(typeof(FunctionTemplateRequest))]
[JsonSerializable(typeof(FunctionTemplateDto))]
[JsonSerializable(typeof(FunctionTemplateDto[]))]
[JsonSerializable(typeof(ApplyFunctionTemplateRequest))]
[JsonSerializable(typeof(ControlSnapshot))]
[JsonSerializable(typeof(LocomotiveRuntimeUpdate))]
[JsonSerializable(typeof(ControlCommandRequest))]
[JsonSerializable(typeof(ControlCommandResult))]
[JsonSerializable(typeof(ThrottleWorkspaceData))]
[JsonSerializable(typeof(SimulatorExternalState))]
[JsonSerializable(typeof(MonitorSnapshot))]
[JsonSerializable(typeof(MonitorExport))]
[JsonSerializable(typeof(ClientStatusSnapshot))]
[JsonSerializable(typeof(ComponentDiagnosticsSnapshot))]
[JsonSerializable(typeof(AccessoryRequest))]
[JsonSerializable(typeof(AccessoryDto))]
[JsonSerializable(typeof(AccessoryDto[]))]
[JsonSerializable(typeof(AccessoryCatalogDto[]))]
[JsonSerializable(typeof(AccessoryRouteRequest))]
[JsonSerializable(typeof(AccessoryRouteDto))]
[JsonSerializable(typeof(AccessoryRouteDto[]))]
[JsonSerializable(typeof(AccessoryControlSnapshot))]
[JsonSerializable(typeof(AccessoryRuntimeUpdate))]
[JsonSerializable(typeof(AccessoryCommandRequest))]
[JsonSerializable(typeof(AccessoryRouteExecutionRequest))]
[JsonSerializable(typeof(AccessoryRouteExecution))]
[JsonSerializable(typeof(AccessoryRouteExecution[]))]
[JsonSerializable(typeof(SimulatorAccessoryState))]
[JsonSerializable(typeof(SimulatorAccessoryFailure))]
[JsonSerializable(typeof(TrackPanelDrawingDto))]
[JsonSerializable(typeof(SaveTrackPanelRequest))]
[JsonSerializable(typeof(TrackElementRequest[]))]
[JsonSerializable(typeof(DigitalSystemRequest))]
[JsonSerializable(typeof(TurnoutCommandIntervalRequest))]
[JsonSerializable(typeof(DigitalSystemEnabledRequest))]
[JsonSerializable(typeof(DigitalSystemDto))]
[JsonSerializable(typeof(DigitalSystemDto[]))]
[JsonSerializable(typeof(SetupDigitalSystemRequest[]))]
[JsonSerializable(typeof(SetupDigitalSystemDto[]))]
[JsonSerializable(typeof(LocomotiveDigitalBindingRequest))]
[JsonSerializable(typeof(LocomotiveDigitalBindingDto))]
[JsonSerializable(typeof(AccessoryDigitalBindingRequest))]
[JsonSerializable(typeof(AccessoryDigitalBindingDto))]
[JsonSerializable(typeof(DigitalSystemRuntimeState))]
[JsonSerializable(typeof(DigitalSystemCommandRequest))]
[JsonSerializable(typeof(FeedbackControlSnapshot))]
[JsonSerializable(typeof(DigitalSystemConnectionTestDto))]
[JsonSerializable(typeof(RollingStockImportPreviewRequest))]
[JsonSerializable(typeof(RollingStockImportPreviewDto))]
[JsonSerializable(typeof(RollingStockImportApplyRequest))]
[JsonSerializable(typeof(RollingStockImportResultDto))]
[JsonSerializable(typeof(RollingStockTransferDefinitionRequest))]
[JsonSerializable(typeof(RollingStockTransferDefinitionDto))]
[JsonSerializable(typeof(RollingStockTransferDefinitionDto[]))]
[JsonSerializable(typeof(RollingStockTransferFieldDto[]))]
[JsonSerializable(typeof(RollingStockFileInspectionDto))]
[JsonSerializable(typeof(RollingStockFilePreviewRequest))]
[JsonSerializable(typeof(RollingStockFilePreviewDto))]
[JsonSerializable(typeof(RollingStockFileApplyRequest))]
public sealed partial class ContentJsonContext : JsonSerializerContext;
