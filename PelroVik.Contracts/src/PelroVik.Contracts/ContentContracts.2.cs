/*
 * Declares immutable records for content paths, feedback diagnostics, mobile registration
 * defaults, backup preview and restore, and users, plus a source-generated System.Text.Json
 * context. The context lists these records alongside many contract types declared elsewhere in the
 * namespace, so serializing through ContentJsonContext uses compile-time metadata instead of
 * reflection. A type absent from the attribute list has no metadata in this context, so any new
 * contract sent through it has to be added there.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Pairs a path with its data, both as plain strings; nothing here checks either one for null or
/// emptiness.
/// </summary>
public sealed record ContentRequest(string Path, string Data);

/// <summary>
/// Counters captured at one instant; frame totals are long, which leaves room past the int limit of
/// 2,147,483,647.
/// </summary>
public sealed record FeedbackDiagnosticsSnapshot(
    DateTimeOffset TimestampUtc,
    int ActiveConnections,
    int TotalDevicesSeen,
    long TotalSuccessfulFrames,
    long TotalFailedFrames);

/// <summary>
/// Mobile registration settings whose time values are bare integers, with the unit carried only by
/// the parameter name; for example, PairingCodeTtlMinutes of 10 corresponds to
/// TimeSpan.FromMinutes(10).
/// </summary>
public sealed record MobileRegistrationDefaults(
    bool Enabled,
    string HostSuffix,
    string CnameTarget,
    int PairingCodeTtlMinutes,
    int PendingTtlMinutes,
    int RefreshTokenLifetimeDays);

/// <summary>
/// Describes a backup package before restore: id, package version, generating version text,
/// creation time, size in bytes, a SHA-256 digest as text and a compatibility flag.
/// </summary>
public sealed record BackupPreviewDto(
    Guid PackageId,
    int Version,
    string GeneratedByVersion,
    DateTimeOffset CreatedAtUtc,
    long SizeBytes,
    string Sha256,
    bool Compatible);

/// <summary>
/// Carries a package path, a SHA-256 string and a railway-identity flag; the record only transports
/// them and does no checking of its own.
/// </summary>
public sealed record BackupRestoreRequest(
    string Path,
    string Sha256,
    bool ReplaceRailwayIdentity);

/// <summary>
/// Outcome of a restore: the package id, the completion time and a text message.
/// </summary>
public sealed record BackupRestoreResult(Guid PackageId, DateTimeOffset RestoredAtUtc, string Message);

/// <summary>
/// Keeps the preview together with the result, whether Success is true or false.
/// </summary>
public sealed record BackupClientResult(BackupPreviewDto Preview, bool Success, string Message);

/// <summary>
/// RowVersion is an optional byte array, which System.Text.Json writes as a Base64 string. Record
/// equality compares that array by reference, so two instances holding identical bytes in separate
/// arrays are not equal.
/// </summary>
public sealed record UserDto(
    Guid Id,
    string Username,
    string DisplayName,
    byte[]? RowVersion = null)
{
    /// <summary>
    /// Lies outside the primary constructor and is set with an initializer, e.g. new UserDto(id,
    /// name, display) { PasswordHash = hash }. It stays null otherwise and, as a public property,
    /// is still written when a UserDto is serialized.
    /// </summary>
    public string? PasswordHash { get; init; }
}

// Web defaults write camelCase names and match case-insensitively on read; for example,
// DisplayName becomes displayName. Array types are listed separately so that whole arrays such as
// UserDto[] can be serialized at top level. The JsonDocument and object entries let values of
// those types go through this context.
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
