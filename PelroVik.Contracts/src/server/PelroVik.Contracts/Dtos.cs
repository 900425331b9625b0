/*
 * Request and response shapes for content jobs, users, setups and system status, plus a
 * System.Text.Json source-generated context that builds serializer metadata at compile time for
 * these, for the contracts in ContentModels.cs and for the other DTOs. Setup requests carry
 * settings, panels and selected collection ids. SetupDto returns the same settings together with
 * identity, owner, status, usage, digital systems, revision and update time. ContentJsonContext
 * can serialize only types reachable from its registrations. A new root type, or an array shape
 * sent on its own, has to be added to the attribute list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Every field except Timestamp is nullable and stays null when the JSON omits it. Timestamp is a
/// plain long and reads as 0 when absent.
/// </summary>
public sealed class ContentRequest
{
    public string? JobId { get; set; }
    public string? RemoteId { get; set; }
    public string? Title { get; set; }
    public string? Type { get; set; }
    public string? Kind { get; set; }
    public long Timestamp { get; set; }
    public string? Locale { get; set; }
    public string? Category { get; set; }
    public string? Price { get; set; }
    public string? CopyrightYear { get; set; }
    public string? CopyrightName { get; set; }
    public string? FileName { get; set; }
}

/// <summary>
/// As a positional record it is deserialized through its constructor, with JSON names matched to
/// parameter names. Password is the only parameter declared nullable.
/// </summary>
public sealed record UserRequest(string LoginName, string DisplayName, string Email, string? Password);

/// <summary>
/// The numeric defaults match SetupDto and ThrottleWorkspaceData: scale 1, acceleration and
/// deceleration 2, top speed 120. Panels and SelectedCollectionIds start as empty arrays, so a
/// request that omits them carries zero panels and zero collection ids rather than null.
/// </summary>
public sealed class SetupRequest
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public double SpeedScale { get; set; } = 1;
    public double DefaultAccelerationKmhPerSecond { get; set; } = 2;
    public double DefaultDecelerationKmhPerSecond { get; set; } = 2;
    public double DefaultMaxSpeedKmh { get; set; } = 120;
    public bool ExpertDirectionHandling { get; set; }
    public bool AllowCollectionScroll { get; set; }
    public string CameraReference { get; set; } = "";
    public TrackPanelRequest[] Panels { get; set; } = [];
    public Guid[] SelectedCollectionIds { get; set; } = [];
}

public sealed class TrackPanelRequest
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Each request gets its own TrackPlanDto with 12 columns and 5 rows. A panel sent without a
    /// plan still carries a 12 by 5 grid, and requests do not share a default plan instance.
    /// </summary>
    public TrackPlanDto Plan { get; set; } = new() { Columns = 12, Rows = 5 };
}

/// <summary>
/// Usage starts as a fresh SetupCatalogSummaryDto and the three arrays start empty, so a SetupDto
/// built without them has no null members there.
/// </summary>
public sealed class SetupDto
{
    public Guid Id { get; set; }
    public Guid OwnerUserId { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool IsActive { get; set; }
    public string Status { get; set; } = "";
    public SetupCatalogSummaryDto Usage { get; set; } = new();
    public double SpeedScale { get; set; } = 1;
    public double DefaultAccelerationKmhPerSecond { get; set; } = 2;
    public double DefaultDecelerationKmhPerSecond { get; set; } = 2;
    public double DefaultMaxSpeedKmh { get; set; } = 120;
    public bool ExpertDirectionHandling { get; set; }
    public bool AllowCollectionScroll { get; set; }
    public string CameraReference { get; set; } = "";
    public Guid[] SelectedCollectionIds { get; set; } = [];
    public TrackPanelDto[] Panels { get; set; } = [];
    public SetupDigitalSystemDto[] DigitalSystems { get; set; } = [];
    /// <summary>
    /// A plain int, so it reads as 0 when the JSON leaves it out.
    /// </summary>
    public int Revision { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// Setup is the only nullable member here; Message starts as an empty string.
/// </summary>
public sealed class ActiveSetupResponse
{
    public SetupDto? Setup { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>
/// A positional record of three values. ActiveSetupName is nullable, while HasActiveSetup and
/// DatabaseAvailable are plain booleans that read false when absent.
/// </summary>
public sealed record SystemStatus(bool HasActiveSetup, string? ActiveSetupName, bool DatabaseAvailable);

// Each JsonSerializable attribute makes the generator emit metadata for that type and for the
// types reachable through its properties, which is why nested shapes such as
// ThrottleLocomotiveData need no entry of their own. Arrays are separate root types, so UserDto
// and UserDto[] are each listed when both are sent on their own. JsonDocument and object cover
// untyped payloads. JsonSerializerDefaults.Web gives camelCase property names, case-insensitive
// name matching on read, and numbers accepted from quoted strings.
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
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
public sealed partial class ContentJsonContext : JsonSerializerContext;
