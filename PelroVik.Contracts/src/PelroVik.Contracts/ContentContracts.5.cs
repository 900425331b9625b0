/*
 * Setup, library, track plan and status contracts, plus ContentJsonContext, the source-generated
 * System.Text.Json context that lists the root types it can serialize. Request classes use set
 * accessors so the deserializer can fill them, and Dtos use init and are read-only afterwards. The
 * context applies the Web defaults: property names are camelCase, reading ignores case, and
 * numbers may arrive as JSON strings. Types reached only through a listed type's properties are
 * generated as well, but a top-level array needs its own entry.
 */
using PelroVik.Contracts.RollingStockImport;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed class TrackPanelRequest
{
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }
}

/// <summary>
/// The library and panel references are nullable and optional, but AddressRangeId is not. A body
/// that omits it deserializes to Guid.Empty instead of failing.
/// </summary>
public sealed class SetupRequest
{
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public Guid? RollingStockLibraryId { get; set; }

    public Guid? TrackPlanLibraryId { get; set; }

    public Guid? TrackPanelId { get; set; }

    public Guid AddressRangeId { get; set; }
}

/// <summary>
/// Password stays null when the body omits it; SetupDto.PasswordRequired is the matching flag by
/// name.
/// </summary>
public sealed class ActivateSetupRequest
{
    public Guid SetupId { get; set; }

    public string? Password { get; set; }
}

public sealed class LibraryDto
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string? Description { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// The metadata strings are nullable and stay null when the producer leaves them out. Artifacts
/// defaults to an empty list, so it can be enumerated without a null check.
/// </summary>
public sealed class TrackPlanDto
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string? Description { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public TrackPlanState State { get; init; }

    public string? JsonSchemaVersion { get; init; }

    public string? JsonPath { get; init; }

    public string? ThumbnailPath { get; init; }

    public string? Owner { get; init; }

    public string? Client { get; init; }

    public string? Railway { get; init; }

    public string? Region { get; init; }

    public string? Division { get; init; }

    public string? Departments { get; init; }

    public string? Stations { get; init; }

    public string? Scale { get; init; }

    public string? Gauge { get; init; }

    public IReadOnlyList<TrackPlanArtifactDto> Artifacts { get; init; } = [];
}

public sealed class SetupDto
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string? Description { get; init; }

    public Guid? RollingStockLibraryId { get; init; }

    public Guid? TrackPlanLibraryId { get; init; }

    public Guid? TrackPanelId { get; init; }

    public Guid AddressRangeId { get; init; }

    public bool PasswordRequired { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// Setup is nullable, so a response may carry only the PlanningMode flag.
/// </summary>
public sealed class ActiveSetupResponse
{
    public bool PlanningMode { get; init; }

    public SetupDto? Setup { get; init; }
}

/// <summary>
/// Status report built from many parts: booleans for the database, migrations, administrator and
/// the two runtimes, nullable error codes for the two auto-imports, asset counts, and nested
/// monitor and client snapshots.
/// </summary>
public sealed class SystemStatus
{
    public string Name { get; init; } = "Modellbahn-Center";

    public string Version { get; init; } = string.Empty;

    public bool Database { get; init; }

    public bool Migrations { get; init; }

    public bool AdminExists { get; init; }

    public bool TrackPlanAutoImported { get; init; }

    public bool RollingStockAutoImported { get; init; }

    /// <summary>
    /// Both auto-import error codes are nullable ints and stay null unless a code is set.
    /// </summary>
    public int? TrackPlanAutoImportError { get; init; }

    public int? RollingStockAutoImportError { get; init; }

    public bool ControlRuntime { get; init; }

    public MonitorSnapshot? Monitoring { get; init; }

    public bool AccessoryRuntime { get; init; }

    public long RollingStockImportedAssets { get; init; }

    public long TrackPlanImportedAssets { get; init; }

    /// <summary>
    /// Defaults to a fresh snapshot, so Client is not null unless a producer sets it to null.
    /// </summary>
    public ClientStatusSnapshot Client { get; init; } = new();
}

// Web defaults write camelCase names, match names case-insensitively on read and accept numbers
// inside strings. For example, AccessoryRequest.BrightnessPercent is written as brightnessPercent
// and reads 80 or "80" alike.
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
