/*
 * Records here are the request and response shapes for users, sessions, sponsoring licences,
 * libraries, track plans and panels, setups and system status. The partial context at the end
 * registers them, along with many types declared elsewhere, for System.Text.Json source
 * generation. Request records give their parameters defaults, so a caller can build one that sets
 * only the fields it changes. Every type listed on the context is read and written with the same
 * web settings. The generated metadata covers only the listed types and the types they contain.
 */
using PelroVik.V1;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Email is optional here. Neither this record nor LoginUserDto carries a password; only
/// UserRequest and UserLoginRequest hold one.
/// </summary>
public sealed record UserDto(string Nickname, string Login, string? Email = null);
/// <summary>
/// Unlike UserSessionDto this carries no token, and unlike UserDto it carries no email.
/// </summary>
public sealed record LoginUserDto(int Id, string Nickname, string Login, bool Administrator, string? ThemePreference, bool Enabled);
/// <summary>
/// With no arguments beyond the names, this describes an enabled, non-administrator user, and
/// Email, Password and ThemePreference stay null.
/// </summary>
public sealed record UserRequest(string Nickname, string Login, string? Email = null, string? Password = null, bool Administrator = false, bool Enabled = true, string? ThemePreference = null);

/// <summary>
/// Identifier is one free-form field; the record itself does not say whether it is matched against
/// Login, Nickname or Email.
/// </summary>
public sealed record UserLoginRequest(string Identifier, string Password);
/// <summary>
/// Repeats the LoginUserDto fields and adds the session Token with its ExpiresAt instant;
/// Sponsoring stays null and RequiresPasswordChange false unless the issuer sets them.
/// </summary>
public sealed record UserSessionDto(int Id, string Nickname, string Login, bool Administrator, string? ThemePreference, bool Enabled, string Token, DateTimeOffset ExpiresAt, string BootstrapCommand, SponsoringDto? Sponsoring = null, bool RequiresPasswordChange = false);
/// <summary>
/// With web defaults these names appear in JSON as tipo, expira, dispositivosPermitidos and
/// dispositivosRegistrados.
/// </summary>
public sealed record SponsoringDto(int Tipo, DateTimeOffset? Expira, int DispositivosPermitidos, int DispositivosRegistrados);
/// <summary>
/// Every field is nullable and defaults to null, so a request can set any subset of them.
/// </summary>
public sealed record SponsoringLicenseRequest(int? Tipo = null, bool? Perpetuo = null, DateTimeOffset? Expira = null, int? DispositivosPermitidos = null);
/// <summary>
/// The three counts report updates for each kind of record separately, with Message as text
/// alongside them.
/// </summary>
public sealed record SponsoringLicenseResult(string Resource, int UsersUpdated, int SponsoringUpdated, int MobileRegistrationsUpdated, string Message);
public sealed record SponsoringAdminStatus(bool Configured, bool PasswordRequired, string? Username);

/// <summary>
/// Constructing this with no arguments yields a one-by-one panel with preset names and no
/// description.
/// </summary>
public sealed record TrackPanelRequest(
    string TrackPanelName = "Trilho",
    string LibraryName = "Osasco",
    int Rows = 1,
    int Columns = 1,
    string? Description = null);
/// <summary>
/// Blocks holds JSON text inside a string, defaulting to "{}", an empty JSON object, so it travels
/// as a quoted string value in the outer document, not as a nested object. TrackPanels alone
/// defaults to null; the other text fields default to empty text.
/// </summary>
public sealed record SetupRequest(
    string SetupName = "Principal",
    string DetectorsSegments = "",
    string Blocks = "{}",
    string BlockedDetectorsSegments = "",
    string? TrackPanels = null,
    string Description = "");
/// <summary>
/// Direction is a string, so JSON must send it quoted, as in "1"; System.Text.Json does not read a
/// JSON number into a string property. ResetAllSpeedLevels defaults to true.
/// </summary>
public sealed record ActivateSetupRequest(
    bool ResetAllSpeedLevels = true,
    string Direction = "1");

/// <summary>
/// Timestamps in these stored-entity records are DateTime, which System.Text.Json writes with an
/// offset or Z only when the value's Kind is Local or Utc.
/// </summary>
public sealed record LibraryDto(int Id, string Name, DateTime CreatedAt, DateTime UpdatedAt);
/// <summary>
/// JsonPlan carries the plan as JSON text inside a string, so a client parses it in a second step
/// after reading this record.
/// </summary>
public sealed record TrackPlanDto(long Id, string PlanName, string Type, string JsonPlan, DateTime CreatedAt, DateTime UpdatedAt);
/// <summary>
/// BackgroundImageWidth and BackgroundImageHeight are byte arrays, which System.Text.Json writes as
/// Base64 strings rather than as numbers.
/// </summary>
public sealed record TrackPanelDto(long Id, string TrackPanelName, string LibraryName, int Rows, int Columns, string? Description, long? BackgroundImageId, string? BackgroundImageAlt, byte[]? BackgroundImageWidth, byte[]? BackgroundImageHeight, DateTime CreatedAt, DateTime UpdatedAt);
/// <summary>
/// Every field except Id is nullable, so a row with missing columns can still be returned.
/// </summary>
public sealed record SetupDto(long Id, string? SetupName, string? DetectorsSegments, string? Blocks, string? BlockedDetectorsSegments, string? TrackPanels, string? Description, DateTime? CreatedAt, DateTime? UpdatedAt);
/// <summary>
/// StartedAt and FinishedAt are nullable and are null when that point has not been recorded.
/// </summary>
public sealed record ActiveSetupResponse(long SetupId, bool Activated, string Direction, DateTimeOffset? StartedAt, DateTimeOffset? FinishedAt);
/// <summary>
/// Timestamp, Uptime and StartedAt are preformatted strings here, unlike the typed values in
/// ComponentDiagnosticsSnapshot. LogEntryCount is the only nullable number and defaults to null,
/// while the other numbers default to zero.
/// </summary>
public sealed record SystemStatus(string App, string Timestamp, string Uptime, string? ProcessingMode = null, bool PollEnabled = false, string Platform = "", string MachineName = "", string ProcessName = "", string StartedAt = "", long ProcessMemoryBytes = 0, int ThreadCount = 0, int LogEntryLimit = 0, long? LogEntryCount = null, string DataPath = "", string Version = "", string SchemaVersion = "");

// Web defaults give camelCase property names, case-insensitive name matching on read, and numbers
// accepted from quoted strings. Each JsonSerializable attribute makes the generator emit metadata
// for that type and the types it contains; serialising any other type through this context fails
// at runtime, so a new DTO has to be added here. An array type needs its own entry next to its
// element type. JsonDocument lets untyped JSON be read and written through the same context.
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
