/*
 * Declares immutable positional records for API request and response bodies, plus a
 * source-generated System.Text.Json context that holds serialization metadata for them and for the
 * records in RuntimeMessages.cs. Each record's constructor parameters become both its properties
 * and its JSON members, so renaming a parameter changes the wire name. The context uses the Web
 * defaults: members are written in camelCase, matched case-insensitively on read, and numbers may
 * arrive as quoted strings.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// With the Web defaults, new ContentRequest("a1") is written as {"contentId":"a1"}, and
/// {"ContentId":"a1"} reads back to the same value because name matching ignores case.
/// </summary>
public sealed record ContentRequest(string ContentId);

/// <summary>
/// ConsecutivePacketCount is a long, so counts above 2,147,483,647 still fit.
/// </summary>
public sealed record FeedbackDiagnosticsSnapshot(
    string ConfiguredPort,
    string DetectedPort,
    string ActivePort,
    bool IsConnected,
    bool IsOpen,
    long ConsecutivePacketCount,
    string LastError);

public sealed record MobileRegistrationDefaults(
    string Name,
    string Password,
    bool EnableLocalNetworkAccess);

/// <summary>
/// Salt, nonce, tag and ciphertext are carried as Base64 text because JSON has no binary type, so
/// each must be Base64-decoded, for example with Convert.FromBase64String, to get its bytes.
/// </summary>
public sealed record BackupPreviewDto(
    string Format,
    int FormatVersion,
    string KeyDerivationScheme,
    int Iterations,
    string SaltBase64,
    string NonceBase64,
    string TagBase64,
    string CiphertextBase64);
public sealed record BackupRestoreRequest(string Password, string Mode);
public sealed record BackupRestoreResult(bool Applied, string Message);
public sealed record BackupClientResult(string Message);
/// <summary>
/// LoginUserDto leaves out PublicId and is registered below only as an array, so it serializes as a
/// JSON array of objects with id, name and role.
/// </summary>
public sealed record UserDto(Guid Id, string PublicId, string Name, string Role);
public sealed record LoginUserDto(Guid Id, string Name, string Role);
/// <summary>
/// Name and Password are marked nullable and Role is not, but the Web defaults do not check that
/// marker on read, so a body without role also binds with Role null.
/// </summary>
public sealed record UserRequest(string? Name, string? Password, string Role);
/// <summary>
/// Only UserId and Password lack defaults. When the body omits deviceId, deviceName,
/// openControlDependency or keepAlive, the deserializer passes the constructor defaults null, null,
/// false and false.
/// </summary>
public sealed record UserLoginRequest(Guid UserId, string Password, string? DeviceId = null, string? DeviceName = null, bool OpenControlDependency = false, bool KeepAlive = false);
/// <summary>
/// ExpiresAt is a DateTimeOffset, written as ISO 8601 text that keeps its UTC offset.
/// </summary>
public sealed record UserSessionDto(string Token, DateTimeOffset ExpiresAt, UserDto User);
public sealed record SponsoringDto(string State, string Scope, string Message, string? Fingerprint, DateTimeOffset? Expires, int Days, bool Active, IReadOnlyList<string> Errors);
public sealed record SponsoringLicenseRequest(string License);
public sealed record SponsoringLicenseResult(bool Installed, string Message, IReadOnlyList<string> Errors);
public sealed record SponsoringAdminStatus(bool Available, string Title, string Message, DateTimeOffset Time, IReadOnlyList<string> Files, SponsoringDto? Sponsoring);
/// <summary>
/// Every member except TrackPanelId and Name is nullable, so a request can leave LibraryId, Layout,
/// External and ActiveSetupId unset.
/// </summary>
public sealed record TrackPanelRequest(string TrackPanelId, string Name, Guid? LibraryId, string? Layout, string? External, Guid? ActiveSetupId);
public sealed record SetupRequest(string TrackPanelId, Guid LibraryId, string Name);
public sealed record ActivateSetupRequest(Guid SetupId);
public sealed record LibraryDto(Guid Id, string Name, string Layout);
public sealed record TrackPlanDto(Guid TrackPlanId, int TrackNumber, int Corner, int Side, int Position, string Kind, string Direction, bool HasFeedback, string Name);
/// <summary>
/// External is non-nullable here, unlike in TrackPanelRequest. This record is registered only as
/// TrackPanelDto[], and its TrackPlan list is covered through that array.
/// </summary>
public sealed record TrackPanelDto(
    Guid Id,
    string TrackPanelId,
    string Name,
    Guid? LibraryId,
    string? Layout,
    string External,
    Guid? ActiveSetupId,
    string Configuration,
    string Source,
    bool Active,
    string ConfigurationStatus,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<TrackPlanDto> TrackPlan);
/// <summary>
/// PredecessorId, DeactivatedAt and RemovedAt are nullable while ActivatedAt is not, so every setup
/// has an activation time but may have no predecessor and no end time.
/// </summary>
public sealed record SetupDto(Guid Id, Guid? PredecessorId, string TrackPanelId, Guid? LibraryId, string Name, bool Active, string Configuration, DateTimeOffset ActivatedAt, DateTimeOffset? DeactivatedAt, DateTimeOffset? RemovedAt);
public sealed record ActiveSetupResponse(DateTimeOffset Time, IReadOnlyList<SetupDto> Setups);
public sealed record SystemStatus(string Mode, bool HasUsers, string Setup, DateTimeOffset Time);

// The source generator completes this partial class at compile time. It adds a static Default
// instance and one JsonTypeInfo property for each registered type, such as
// ContentJsonContext.Default.UserDto, or UserDtoArray for UserDto[]. Types reachable through the
// properties of a listed type are included as well. For any other type the context holds no
// metadata, so a new contract type must be listed here, or be reachable from a listed type, before
// it can be serialized with this context.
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
public sealed partial class ContentJsonContext : JsonSerializerContext
{
}
