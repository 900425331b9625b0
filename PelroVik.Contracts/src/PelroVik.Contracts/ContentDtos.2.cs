/*
 * Defines the immutable records exchanged as JSON for setups, feedback diagnostics, backups,
 * users, sponsoring licences, track panels, locomotives, decoders, functions, collections, media
 * and the locomotive database. Several records carry nested data as JSON text in plain string
 * fields that default to "[]", rather than as typed lists. ContentJsonContext, at the end,
 * registers these records and more for System.Text.Json source generation with web defaults. A
 * type serialized through that context must appear in its attribute list, and an array of a type
 * is a separate entry from the type itself.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace PelroVik.Contracts;

/// <summary>
/// PanelLayout holds layout JSON as text, not a parsed object, and defaults to the empty array
/// "[]". DigitalSystems is null rather than empty when omitted, so a setup request can arrive with
/// no systems list at all.
/// </summary>
public sealed record SetupRequest(string Name, string? Description = null, string PanelLayout = "[]", IReadOnlyList<SetupDigitalSystemRequest>? DigitalSystems = null);
public sealed record ActivateSetupRequest(Guid SetupId);
/// <summary>
/// The three counters are long, so they can keep growing across a long-running feedback session
/// without int overflow. Endpoint and both timestamps are nullable, so a snapshot can be produced
/// before any start or event has happened.
/// </summary>
public sealed record FeedbackDiagnosticsSnapshot(
    IReadOnlyList<FeedbackControlSnapshot> Systems,
    string Status,
    string Mode,
    string? Endpoint,
    DateTimeOffset? StartedAt,
    DateTimeOffset? LastEventAt,
    long AcceptedUdpEvents,
    long IgnoredEvents,
    long FallbackPolls);
public sealed record MobileRegistrationDefaults(
    bool InternetEnabled,
    string LanHost,
    int LanPort,
    Guid DefaultSetupId,
    string DefaultPanelLayout);
public sealed record BackupPreviewDto(
    Guid ProtectionId,
    DateTimeOffset CreatedAt,
    string BackupFileName,
    long BackupSizeBytes,
    int UserCount,
    long RestoreJournalBytes,
    DateTimeOffset ExpiresAt);

public sealed record BackupRestoreRequest(
    Guid ProtectionId,
    string BackupPassword);

/// <summary>
/// PreRestoreBackupPath is nullable, so a result can report a restore without naming a copy taken
/// beforehand; Message carries the readable outcome in both cases.
/// </summary>
public sealed record BackupRestoreResult(
    bool Restored,
    string BackupPath,
    string? PreRestoreBackupPath,
    string Message);

/// <summary>
/// Every parameter is optional, so new BackupClientResult() means no preview, not restored and no
/// error. Callers fill only the field that fits the outcome.
/// </summary>
public sealed record BackupClientResult(
    BackupPreviewDto? Preview = null,
    bool Restored = false,
    string? Error = null);

public sealed record UserDto(Guid Id, string Name);
/// <summary>
/// HasPassword reports whether a password exists without carrying the password itself in the login
/// list.
/// </summary>
public sealed record LoginUserDto(Guid Id, string Name, bool HasPassword);
public sealed record UserRequest(string Name, string? Password = null);
public sealed record UserLoginRequest(string Username, string Password);
/// <summary>
/// IsAdmin has a parameter default, so System.Text.Json gives it false when a payload omits
/// isAdmin.
/// </summary>
public sealed record UserSessionDto(Guid Id, string Name, string Token, bool IsAdmin = false);
/// <summary>
/// Every licence field is nullable apart from the two flags. An inactive sponsoring state can
/// therefore be sent with no id, email, type, user limit or expiry.
/// </summary>
public sealed record SponsoringDto(
    bool IsActive,
    string? LicenseId,
    string? Email,
    string? LicenseType,
    bool AllowsLocking,
    int? MaximumUsers,
    DateTimeOffset? ExpiresAt);
public sealed record SponsoringLicenseRequest(string LicenseKey);
public sealed record SponsoringLicenseResult(
    bool Accepted,
    string? Error,
    SponsoringDto? Status);
public sealed record SponsoringAdminStatus(
    SponsoringDto Status,
    int LockedUserCount,
    int ActiveConnectionCount,
    int PublicDevCredentialCount);
public sealed record LibraryDto(Guid Id, string Name, int PanelCount, int SetupCount);
public sealed record TrackPlanDto(Guid Id, string Name);
public sealed record TrackPanelRequest(
    Guid TrackPlanId,
    int GridX,
    int GridY,
    string Label,
    string? Description = null);
public sealed record TrackPanelDto(
    Guid Id,
    Guid TrackPlanId,
    int GridX,
    int GridY,
    string Label,
    string? Description);
public sealed record LocomotiveRequest(
    string Address,
    string Name,
    int MaximumSpeed,
    bool ReverseDirection,
    string? Description);
public sealed record FavoriteRequest(bool IsFavorite);

public sealed record LocomotiveDto(
    Guid Id,
    string Address,
    string Name,
    int MaximumSpeed,
    bool ReverseDirection,
    bool IsFavorite,
    Guid DefinitionId,
    int VariantNumber,
    Guid DatabaseImageId,
    string Description,
    string CatalogNumber,
    string ModelBoxDescription,
    string Owner,
    int DigitalTrainAddress);

/// <summary>
/// Offset and Count describe the returned slice while Total is the full match count. For example,
/// Offset 40, Count 20 and Total 95 means items 41 to 60 of 95.
/// </summary>
public sealed record LocomotivePageDto(
    IReadOnlyList<LocomotiveDto> Items,
    int Offset,
    int Count,
    int Total);

public sealed record DecoderRequest(
    string Name,
    string Address,
    Guid CatalogId,
    string CvAssignments,
    string? Description = null)
{
    /// <summary>
    /// These init-only members are not constructor parameters. System.Text.Json assigns them after
    /// construction only when the JSON names them, so absent ones keep their initializers:
    /// VariantNumber stays 1 and the nullable ones stay null.
    /// </summary>
    public Guid? DefinitionId { get; init; }
    public int VariantNumber { get; init; } = 1;
    public Guid? DatabaseImageId { get; init; }
    public string? ModelBoxDescription { get; init; }
    public string? Owner { get; init; }
    public int? DigitalTrainAddress { get; init; }
}
public sealed record DecoderDto(Guid Id, Guid LocomotiveId, string Name, string Address, Guid CatalogId, string CatalogName, int AddressMinimum, int AddressMaximum, string CvAssignments, bool IsActive, string LocomotiveName);
public sealed record FunctionRequest(
    int Number,
    string Name,
    string Purpose = "CUSTOM",
    string Category = "Multimedia",
    string Mode = "TOGGLE",
    int DurationMilliseconds = 500,
    string AuxiliaryOutputs = "[]",
    bool DisplayOnSpeedDisplay = true)
{
    /// <summary>
    /// The initializer reads the Category constructor parameter, so LegacyCategory copies it unless
    /// set separately. For example, new FunctionRequest(5, "Horn") yields Category "Multimedia" and
    /// LegacyCategory "Multimedia". A JSON body that names legacyCategory replaces the copy after
    /// construction.
    /// </summary>
    public string LegacyCategory { get; init; } = Category;
    public string NumberingScheme { get; init; } = "NMRA_EXTENDED";
    public string? LocomotiveGroup { get; init; }
    public string? Icon { get; init; }
    public bool IsMomentary { get; init; }
    /// <summary>
    /// This 100 ms default is separate from the 500 ms DurationMilliseconds constructor default.
    /// The two durations are not linked.
    /// </summary>
    public int PulseDurationMilliseconds { get; init; } = 100;
    public int DisplayPriority { get; init; } = 100;
    /// <summary>
    /// HostTriggersJson and SpeedDisplayStatesJson, like AuxiliaryOutputs, are JSON text that
    /// defaults to an empty array.
    /// </summary>
    public string HostTriggersJson { get; init; } = "[]";
    public string SpeedDisplayStatesJson { get; init; } = "[]";
}
public sealed record FunctionDto(Guid Id, Guid LocomotiveId, int Number, string Name, string Purpose, string Category, string Mode, int DurationMilliseconds, string AuxiliaryOutputs, bool DisplayOnSpeedDisplay);
public sealed record FunctionTemplateRequest(string Name, string FunctionsJson, string? Description = null);
public sealed record FunctionTemplateDto(Guid Id, string Name, string Description, string FunctionsJson);
public sealed record ApplyFunctionTemplateRequest(Guid TemplateId);
public sealed record CollectionRequest(
    string Name,
    string Description = "",
    string? Type = null,
    bool IsSystemCollection = false,
    int? SortOrder = null)
{
    /// <summary>
    /// Declaring Type explicitly replaces the property the positional parameter would generate. The
    /// nullable input therefore becomes a non-null value: an explicit Type wins; otherwise it is
    /// "SYSTEM" when IsSystemCollection is true and "USER" when false. For example, Type null with
    /// IsSystemCollection true gives "SYSTEM", and a JSON "type": null falls back the same way.
    /// </summary>
    public string Type { get; init; } = Type ?? (IsSystemCollection ? "SYSTEM" : "USER");
}
public sealed record CollectionDto(Guid Id, string Name, string Description, string Type, bool IsSystemCollection, int SortOrder);
public sealed record MembershipRequest(IReadOnlyList<Guid> LocomotiveIds);
/// <summary>
/// Only the first nine fields are required. Dimensions and duration default to 0, IsPrimary to
/// false and UploadedAt to the zero DateTimeOffset, so a media item without those values still
/// serializes with concrete numbers.
/// </summary>
public sealed record MediaDto(Guid Id, string ObjectType, Guid ObjectId, string MediaType, string Role, string FileName, string MimeType, long FileSize, string StoragePath, string? PreviewPath = null, int Width = 0, int Height = 0, double DurationSeconds = 0, bool IsPrimary = false, DateTimeOffset UploadedAt = default);
public sealed record MediaLimitsDto(int MaximumImagesPerObject, int MaximumVideosPerObject, long MaximumVideoFileSize, int MaximumVideoDurationSeconds);
/// <summary>
/// Width and Height are unsigned here, unlike the int dimensions in MediaDto.
/// </summary>
public sealed record LocomotiveDatabaseImageDto(Guid Id, string CachePath, uint Width, uint Height, int ReferenceCount);
public sealed record LocomotiveDatabaseFacetDto(string Name, long Count);
/// <summary>
/// PreciseCatalogNumberMatchCount and PreciseCatalogNumberMatchDetected travel as separate values
/// beside the paged images and the manufacturer and epoch facets.
/// </summary>
public sealed record LocomotiveDatabaseSearchDto(string Query, int Page, int PageSize, long PreciseCatalogNumberMatchCount, bool PreciseCatalogNumberMatchDetected, IReadOnlyList<LocomotiveDatabaseImageDto> Images, IReadOnlyList<LocomotiveDatabaseFacetDto> Manufacturers, IReadOnlyList<LocomotiveDatabaseFacetDto> Epochs);
/// <summary>
/// System.Text.Json writes byte[] as a base64 string, so ImageData travels as text inside the JSON
/// body.
/// </summary>
public sealed record LocomotiveDatabaseImageRequest(Guid ImageId, byte[] ImageData);

// JsonSerializerDefaults.Web gives camelCase property names, case-insensitive property matching on
// read, and numbers accepted from quoted strings. The source generator builds metadata only for
// the listed types, so a new contract must be added here before it can pass through this context.
// Element and array forms are listed separately: UserDto and UserDto[] are distinct entries, and
// LoginUserDto appears only as an array. JsonDocument and object are listed for payloads handled
// without a fixed record shape.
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
