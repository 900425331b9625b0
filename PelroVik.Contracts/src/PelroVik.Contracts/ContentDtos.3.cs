/*
 * Defines the immutable records that carry users, logins, sponsoring state, libraries, track
 * plans, track panels, setups and overall system status as JSON, plus one source-generated
 * System.Text.Json context. The context is built with Web defaults, so property names are written
 * in camelCase and matched case-insensitively when read. Only the root types listed on the
 * context, whether declared here or elsewhere, get generated metadata. Arrays are listed
 * separately from their element types. Each record has a positional constructor, which the
 * serializer calls with values matched to its parameters by name.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Data holds any JSON value as is, with no fixed shape; consumers inspect it through the
/// JsonElement API.
/// </summary>
public sealed record ContentRequest(JsonElement Data);

/// <summary>
/// Platform is the only non-nullable member; both names may be absent.
/// </summary>
public sealed record MobileRegistrationDefaults(
    string? DisplayName,
    string? DeviceName,
    string Platform);

/// <summary>
/// Carries the account state (role, disabled flag, creation time) but no password material.
/// </summary>
public sealed record UserDto(
    Guid Id,
    string LogIn,
    string Role,
    int ColorDefinitionId,
    bool IsDisabled,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// The only user shape here carrying CryptedPassword. It leaves out Role and IsDisabled, so code
/// that needs those must use a different shape.
/// </summary>
public sealed record LoginUserDto(
    Guid Id,
    string LogIn,
    string CryptedPassword,
    int ColorDefinitionId);

/// <summary>
/// Shares identity and colour fields with UserDto but drops the disabled flag and creation time.
/// </summary>
public sealed record UserSessionDto(
    Guid Id,
    string LogIn,
    string Role,
    int ColorDefinitionId);

/// <summary>
/// Password is the only nullable member, so a request can be built without one while LogIn and Role
/// stay required.
/// </summary>
public sealed record UserRequest(
    string LogIn,
    string? Password,
    string Role,
    int ColorDefinitionId,
    bool IsDisabled);

/// <summary>
/// Every member is a required string; ClientRole is sent alongside the credentials.
/// </summary>
public sealed record UserLoginRequest(
    string LogIn,
    string Password,
    string ClientRole);

/// <summary>
/// State is a free string and every field after IsActive is optional, so a status with no code,
/// fingerprint or timestamps is still valid.
/// </summary>
public sealed record SponsoringDto(string State, int MaxMonths, bool IsActive, string? ActivationCode, string? HardwareFingerprint, DateTimeOffset? CreatedOnUtc, DateTimeOffset? ActivatedOnUtc, DateTimeOffset? LastValidatedOnUtc, string? ApplicationName)
{
    /// <summary>
    /// A single shared instance stands for the empty status: state "none", zero months, inactive,
    /// and every optional field null. Because records compare by value, any SponsoringDto built
    /// with these same values equals None.
    /// </summary>
    public static SponsoringDto None { get; } = new("none", 0, false, null, null, null, null, null, null);
}

public sealed record SponsoringLicenseRequest(string? ActivationCode);

/// <summary>
/// Status is non-nullable, so even a failed result carries a SponsoringDto alongside ErrorMessage.
/// </summary>
public sealed record SponsoringLicenseResult(bool Success, string? ErrorMessage, SponsoringDto Status);

/// <summary>
/// Groups the current status with four archive statuses, each a full SponsoringDto.
/// </summary>
public sealed record SponsoringAdminStatus(SponsoringDto Current, SponsoringDto ArchiveV1, SponsoringDto ArchiveV2, SponsoringDto ArchiveV3, SponsoringDto ArchiveV4);

/// <summary>
/// Both ids are optional; RowIndex is always present.
/// </summary>
public sealed record TrackPanelRequest(Guid? LibraryId, Guid? SetupId, int RowIndex);

/// <summary>
/// Has the same members in the same order as SetupDto minus Id.
/// </summary>
public sealed record SetupRequest(Guid? ParentSetupId, Guid? RelatedLibraryId, int ItemOrder, int MenuItemIndex, string Caption, int Splitter, bool IsPinned, bool IsPlaceholder, bool IsActive, Guid? TrackPanelId);

public sealed record ActivateSetupRequest(Guid? SetupId);

/// <summary>
/// TurnoutCommandPauseMilliseconds is a long count of milliseconds, and TrackPlanId may be null.
/// </summary>
public sealed record LibraryDto(Guid Id, string Name, int ItemOrder, Guid? TrackPlanId, long TurnoutCommandPauseMilliseconds);

public sealed record TrackPlanDto(Guid Id, string Name);

/// <summary>
/// TrackElements is kept as raw JSON rather than a typed list. IsEmpty is a three-state flag, so
/// null is distinct from false.
/// </summary>
public sealed record TrackPanelDto(Guid Id, Guid LibraryId, int RowIndex, bool? IsEmpty, JsonElement TrackElements);

public sealed record SetupDto(Guid Id, Guid? ParentSetupId, Guid? RelatedLibraryId, int ItemOrder, int MenuItemIndex, string Caption, int Splitter, bool IsPinned, bool IsPlaceholder, bool IsActive, Guid? TrackPanelId);

/// <summary>
/// Setup is null when the response names no setup.
/// </summary>
public sealed record ActiveSetupResponse(SetupDto? Setup);

/// <summary>
/// The sponsoring fields repeat parts of SponsoringDto (months, active flag, state, timestamps,
/// application name) as flat values. Features and Limits are string lists.
/// </summary>
public sealed record SystemStatus(
    bool BackendOnline,
    string HardwareMode,
    string? DecoderVersion,
    string OperationMode,
    string EmergencyStop,
    bool InvertGoCommand,
    bool HasSponsoring,
    int SponsoringMonths,
    bool SponsoringIsActive,
    string SponsoringState,
    DateTimeOffset? SponsoringActivatedOnUtc,
    DateTimeOffset? SponsoringLastValidatedOnUtc,
    string? SponsoringApplicationName,
    bool BlinkingImageIconEnabled,
    double MaxLocomotiveThumbnailMegapixels,
    bool HasUser,
    IReadOnlyList<string> Features,
    IReadOnlyList<string> Limits)
{
    /// <summary>
    /// Re-declares the positional Limits property so that a null constructor argument becomes an
    /// empty list. Because System.Text.Json passes null for a missing constructor parameter, a
    /// payload without "limits" still yields an empty Limits. Features has no such initializer and
    /// can stay null.
    /// </summary>
    public IReadOnlyList<string> Limits { get; init; } = Limits ?? [];
}

// Serializing through ContentJsonContext.Default uses this generated metadata. A type missing from
// this list has no metadata in the context, and serializing it through the context fails. The
// object and JsonDocument entries let untyped values pass through the same context.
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
