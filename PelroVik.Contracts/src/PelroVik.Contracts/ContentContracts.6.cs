/*
 * Declares immutable positional records that carry request and response payloads for users,
 * logins, sponsoring licences, track panels, setups, libraries, track plans and system status. It
 * also declares a source-generated System.Text.Json context that registers these records together
 * with many types declared in other files. Records get value-based equality, and callers create
 * changed copies with `with` instead of mutating them. Serializing or deserializing through
 * ContentJsonContext uses the Web defaults: camelCase property names, case-insensitive matching on
 * read, and numbers accepted from JSON strings.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelroVik.Contracts;

namespace PelroVik.Contracts;

/// <summary>
/// The only member is the context identifier, so two requests are equal exactly when their
/// ContextId values match.
/// </summary>
public sealed record ContentRequest(Guid ContextId);
/// <summary>
/// A caller that passes only LocalIp and Port gets null for both brightness defaults and true for
/// Found. LocalIp itself may be null, so consumers must handle a missing address even when Found is
/// true.
/// </summary>
public sealed record MobileRegistrationDefaults(string? LocalIp, int Port, int? DefaultDayBrightnessPercent = null, int? DefaultNightBrightnessPercent = null, bool Found = true);
/// <summary>
/// Every parameter after UpdatedAt is optional. A caller that passes only the first five gets
/// HasPin, CanManage and Locked as false, and AccountPassword and LockedUntil as null. The Web
/// defaults do not skip nulls, so the null fields are still written as JSON nulls.
/// </summary>
public sealed record UserDto(Guid Id, string Name, bool Active, int Brightness, DateTimeOffset UpdatedAt, bool HasPin = false, bool CanManage = false, string? AccountPassword = null, bool Locked = false, DateTimeOffset? LockedUntil = null);
/// <summary>
/// A null Id and a null Brightness are both valid inputs here. ResetPin is a plain flag that
/// defaults to false, so leaving it out of the JSON body leaves it false after deserialization.
/// </summary>
public sealed record UserRequest(Guid? Id,string Name,bool Active,string? AccountPassword=null,int? Brightness=null,bool ResetPin=false);
/// <summary>
/// Pin is nullable, so a login body may omit it entirely.
/// </summary>
public sealed record UserLoginRequest(Guid UserId,string? Pin);
/// <summary>
/// ExpiresAt is an absolute DateTimeOffset rather than a duration, so the offset travels with the
/// value.
/// </summary>
public sealed record UserSessionDto(User User,string Token,DateTimeOffset ExpiresAt);
/// <summary>
/// ForceDark and EffectiveDark are separate flags, so the two may differ. ClockHour is a plain int
/// with no range check in this record.
/// </summary>
public sealed record SponsoringDto(bool ForceDark,bool EffectiveDark,int ClockHour,string LicenseProfile);
public sealed record SponsoringLicenseRequest(string LicenseProfile);
/// <summary>
/// Wraps the resulting sponsoring state together with whether the requested LicenseProfile was
/// accepted, so callers get the current state even when Accepted is false.
/// </summary>
public sealed record SponsoringLicenseResult(SponsoringDto Sponsoring,bool Accepted);
public sealed record SponsoringAdminStatus(bool Enabled,bool Authorized,bool TokenSet);
/// <summary>
/// GlobalSetupId must be passed positionally but may be null. The other two setup ids default to
/// null and Description defaults to an empty string, so constructing with seven arguments leaves
/// all three at those values.
/// </summary>
public sealed record TrackPanelRequest(string Name, int Columns, int Rows, int SchematicWidth, int SchematicHeight, Guid? GlobalSetupId, Guid? DigitalMasterSetupId = null, Guid? ProtocolSetupId = null, string Description = "");
public sealed record SetupRequest(Guid TrackPanelId, string Name, string Description);
public sealed record ActivateSetupRequest(Guid SetupId);
/// <summary>
/// StartupAt and StartupModeActive are carried independently of each other. DefaultSetupId may be
/// null.
/// </summary>
public sealed record LibraryDto(Guid Id, string Name, string Description, int SortOrder, DateTimeOffset StartupAt, bool StartupModeActive,Guid? DefaultSetupId, DateTimeOffset UpdatedAt);
/// <summary>
/// Holds the same dimensions and setup ids as TrackPanelRequest, plus CreatedAt and UpdatedAt
/// timestamps. IsFunctionCatalog defaults to false when not given.
/// </summary>
public sealed record TrackPlanDto(Guid Id, string Name, int Columns, int Rows,
    int SchematicWidth, int SchematicHeight, Guid? GlobalSetupId, Guid? DigitalMasterSetupId, Guid? ProtocolSetupId, string Description, DateTimeOffset UpdatedAt, DateTimeOffset CreatedAt, bool IsFunctionCatalog = false);
/// <summary>
/// A reduced panel projection: id, size, name and last update only.
/// </summary>
public sealed record TrackPanelDto(Guid Id, DateTimeOffset UpdatedAt, int Columns, int Rows, string Name);
public sealed record SetupDto(Guid Id,Guid TrackPanelId,string Name,string Description);
/// <summary>
/// SetupId may be null. Origin is free text, and PhysicalSetupId is a separate optional id that
/// defaults to null.
/// </summary>
public sealed record ActiveSetupResponse(Guid? SetupId, string Origin, Guid? PhysicalSetupId = null);

/// <summary>
/// Nests a full MobileRegistrationDefaults, so one status response also carries the mobile address,
/// port and brightness defaults. Security defaults to null.
/// </summary>
public sealed record SystemStatus(MobileRegistrationDefaults Mobile,string RuntimeStore,Guid? PhysicalSetupId,bool ManualPairingAllowed,string? Security=null);

// Only types listed in these attributes get generated metadata, and arrays are separate entries
// from their element types. A new payload type, or a new array of one, must be added here before
// it can be serialized through this context. The JsonDocument and object entries let loosely typed
// payloads pass through the same context.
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
public sealed partial class ContentJsonContext : JsonSerializerContext {}
