/*
 * Defines immutable positional records that travel over the REST interface. They cover snapshots
 * for monitoring, feedback, clients and accessory control, and DTOs and requests for libraries,
 * track plans and panels, setups, locomotives, the locomotive catalog and its search, accessories
 * and routes, collections and digital systems. The records carry no behaviour and only nest one
 * another: MonitorSnapshot holds ClientStatusSnapshot entries, ActiveSetupResponse holds a library
 * with its plans and panels, and DigitalSystemDto holds its DigitalSystemRuntimeState. Record
 * equality compares each member with that member's own equality, so array members compare by
 * reference, not by their contents.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace PelroVik.Contracts;

/// <summary>
/// LastUpdatedAt is a DateTimeOffset here, so the offset is kept; FeedbackControlSnapshot further
/// down declares its LastUpdatedAt as a nullable DateTime with no offset.
/// </summary>
public sealed record FeedbackDiagnosticsSnapshot(
    int FrameCount,
    int TurnoutBitCount,
    int OccupancyBitCount,
    int LocomotiveDiagnosisBitCount,
    DateTimeOffset LastUpdatedAt);

public sealed record ClientStatusSnapshot(
    string Source,
    string Version,
    string Status,
    string Message,
    DateTimeOffset CheckedAt,
    bool RestartRecommended);

public sealed record ComponentDiagnosticsSnapshot(
    string Process,
    string CpuUsage,
    string CommandQueue,
    string ObserverQueue,
    string AudioQueue);

public sealed record MobileRegistrationDefaults(
    string MobileCode,
    string DefaultPassword);

/// <summary>
/// Clients is an array, so two snapshots with equal counts and separate arrays holding equal
/// entries are still unequal under record equality.
/// </summary>
public sealed record MonitorSnapshot(
    string ServerState,
    int ControlFrameCount,
    int SimulatorFrameCount,
    int SimulatorPacketCount,
    int FeedbackTurnoutCount,
    int FeedbackOccupancyCount,
    int FeedbackLocomotiveCount,
    ClientStatusSnapshot[] Clients);

public sealed record MonitorExport(
    DateTimeOffset ExportedAt,
    string Source,
    string MonitorLog);

public sealed record LibraryDto(
    Guid Id,
    string Name,
    string Blob,
    bool IsDefault,
    bool InlineTrackPanelGraphics,
    TrackDrawingSettingsDto DrawingSettings,
    DateTime CreatedAt,
    DateTime? UpdatedAt);

/// <summary>
/// Plans, panels and drawings refer to their parents only by Guid: a plan by LibraryId, a panel by
/// TrackPlanId, and a drawing by both TrackPlanId and TrackPanelId.
/// </summary>
public sealed record TrackPlanDto(Guid Id, Guid LibraryId, string Name, int SortOrder, DateTime CreatedAt, DateTime? UpdatedAt);
public sealed record TrackPanelDto(Guid Id, Guid TrackPlanId, string Name, int SortOrder, int CanvasWidth, int CanvasHeight, double Scale, DateTime CreatedAt, DateTime? UpdatedAt);
public sealed record TrackPanelDrawingDto(Guid Id, Guid TrackPlanId, Guid TrackPanelId, string Name, string Blob,  bool IsMain, int SortOrder);
/// <summary>
/// Holds only the panel fields a client supplies, with no Id, TrackPlanId or timestamps. It also
/// carries a Blob, which TrackPanelDto lacks.
/// </summary>
public sealed record SaveTrackPanelRequest(
    string Name,
    string Blob,
    int SortOrder,
    int CanvasWidth,
    int CanvasHeight,
    double Scale);
public sealed record SetupDto(Guid Id, string Name, string Description, bool IsActive, bool InlineTrackPanelGraphics, DateTime CreatedAt, DateTime? UpdatedAt);
/// <summary>
/// SetupId, LoadedAt and Library are nullable, so a response can describe no loaded setup, while
/// TrackPlans and TrackPanels are non-nullable arrays.
/// </summary>
public sealed record ActiveSetupResponse(Guid? SetupId, DateTime? LoadedAt, LibraryDto? Library, TrackPlanDto[] TrackPlans, TrackPanelDto[] TrackPanels);
public sealed record SystemStatus(string State, Guid ImportSequence, int BoundHandleCount, DateTimeOffset? ReloadedAt);

/// <summary>
/// Every member after UpdatedAt is optional and becomes null when omitted, except Type, which
/// becomes "Loco". Imported is null when no ImportedLocomotiveDto is attached.
/// </summary>
public sealed record LocomotiveDto(
    Guid Id,
    Guid? CatalogEntryId,
    string Name,
    int Uid,
    int SpeedSteps,
    bool Lb,
    LocomotiveFunctionMappingDto[] Functions,
    ImportedLocomotiveDto? Imported,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    string? DatabaseImageFileName = null,
    string Type = "Loco",
    Guid? RuntimeLocomotiveId = null,
    string? DigitalSystemScope = null,
    Guid? DigitalSystemId = null,
    int? Address = null,
    string? DecoderType = null,
    int? DecoderMfxUid = null);

/// <summary>
/// All three members are nullable, so a preview request may omit the file, the image or the image
/// file name.
/// </summary>
public sealed record RollingStockImportPreviewRequest(string? ZimoFileBase64, string? ZimoImageBase64, string? ZimoImageFileName);
public sealed record RollingStockImportPreviewDto(string Name, string Type, int SpeedSteps, int Uid, string CatalogTechnicalDetail, string JsonDefinition, string InlineImageBase64, string InlineImageFileName);
public sealed record RollingStockImportApplyRequest(string Name, string Type, string CatalogTechnicalDetail, string JsonDefinition, string SourcePath, string InlineImageBase64, LocomotiveFunctionMappingDto[]? Functions);
public sealed record ImportedLocomotiveDto(ImportKind Kind, string SourcePath, string UniqueId, int ResolvedUid, bool AymBrakeMappingsCreated, string? InlineImageFileName);
public sealed record RollingStockImportResultDto(LocomotiveDto Locomotive, bool Created);

/// <summary>
/// Paging values are carried next to Items as given; nothing here derives TotalPages from
/// TotalItems and RecordsPerPage.
/// </summary>
public sealed record LocomotivePageDto(LocomotiveDto[] Items, int TotalItems, int TotalPages, int Page, int RecordsPerPage);

/// <summary>
/// Type defaults to "Loco", as in LocomotiveDto, and DatabaseImageFileName defaults to null.
/// </summary>
public sealed record CatalogEntryDto(
    Guid Id,
    string UniqueId,
    string Name,
    int AddressUid,
    string? TechnicalDetail,
    string Source,
    string CompatibilityProfile,
    DateTime IndexedAt,
    string? DatabaseImageFileName = null,
    string Type = "Loco");

public sealed record LocomotiveDatabaseImageDto(
    Guid Id,
    Guid CatalogEntryId,
    string FileName,
    string ContentType,
    long FileSize);

/// <summary>
/// Every member is optional. An empty object therefore yields Page 1, Limit 20, all boolean filters
/// false and all text and range filters null.
/// </summary>
public sealed record LocomotiveDatabaseSearchDto(
        string? Text = null,
        string? DecoderId = null,
        string? DecoderVersion = null,
        string? Direction = null,
        int? NmraMin = null,
        int? NmraMax = null,
        bool Acceleration = false,
        bool Braking = false,
        bool Transition = false,
        bool ObstacleBraking = false,
        bool SpeedSpecific = false,
        string? LoadedFromLibrary = null,
        bool ImportedFilesDetected = false,
        string? Raw = null,
        int Page = 1,
        int Limit = 20);

public sealed record LocomotiveDatabaseFacetDto(string? Value, string? Label, int Count);

public sealed record LocomotiveDatabaseImageRequest(string FileName, string ContentType, string Base64Data);

/// <summary>
/// Only Id, Name, Type, Address and InactiveThreshold are required. Paired defaults to -1, while
/// the other optional ints default to null or 0, and obraLinCommand and data default to empty
/// strings. The lower-case parameters obraLinCommand and data become properties with exactly those
/// names.
/// </summary>
public sealed record AccessoryDto(
    Guid Id,
    string Name,
    int Type,
    int Address,
    int InactiveThreshold,
    int? Pin = null,
    int Paired = -1,
    int? PinPaired = null,
    int Sordering = 0,
    bool Id1 = false,
    bool Drave = false,
    bool Fmz = false,
    bool Ice = false,
    bool Ic2m = false,
    bool Es64 = false,
    int? PositionX = null,
    int? PositionY = null,
    bool Hidden = false,
    string? AreaX = null,
    string? AreaY = null,
    int? DimmTimeMs = null,
    string obraLinCommand = "",
    Guid? Guid = null,
    string? Icon = null,
    string? Color = null,
    string data = "");

/// <summary>
/// Unlike AccessoryDto, Drave is a nullable string here and Pin is a plain int, so code that moves
/// values between the two records must convert them.
/// </summary>
public sealed record AccessoryCatalogDto(
    Guid Id,
    int Type,
    string Name,
    int Address,
    int InactiveThreshold,
    int Pin,
    int Paired,
    string? Drave,
    string? Category,
    int StateCount,
    int Sordering,
    bool Id1,
    string? ObralinCommand,
    bool IsNative,
    bool IsManaged);

/// <summary>
/// Type is a plain int here, and Steps holds the route's AccessoryRouteStepDto entries.
/// </summary>
public sealed record AccessoryRouteDto(
    Guid Id,
    string Name,
    int RowNumReturn,
    int Type,
    string obraLinCommand,
    bool RouteActiv,
    long Timeout,
    long TimeoutCorr,
    long TimeoutAct,
    AccessoryRouteStepDto[] Steps);

public sealed record AccessoryControlSnapshot(string Server, AccessoryDto[] Accessories, AccessoryRouteDto[] Routes, bool RuntimeAvailable);
public sealed record AccessoryRuntimeUpdate(string SnapshotName, int AccessoryBitCount);
public sealed record AccessoryCommandRequest(int Address, int Port, bool Set);
/// <summary>
/// AllowPartialAssignment is false when a payload omits it.
/// </summary>
public sealed record AccessoryRouteExecutionRequest(
    Guid RouteId,
    bool AllowPartialAssignment = false);
/// <summary>
/// The accessory ids for one route are split into two arrays, AssignedAccessoryIds and
/// UnassignedAccessoryIds.
/// </summary>
public sealed record AccessoryRouteExecution(
    Guid RouteId,
    Guid[] AssignedAccessoryIds,
    Guid[] UnassignedAccessoryIds);

public sealed record SimulatorAccessoryState(
    Guid Id,
    string Name,
    int Type,
    int Address,
    int Port,
    int Pin,
    int Paired,
    bool IsActive,
    string? Reason);
public sealed record SimulatorAccessoryFailure(int Address, int Port, int Status);

/// <summary>
/// LocomotiveIds and AccessoryIds are optional and nullable, so an omitted list (null) stays
/// distinct from an empty array.
/// </summary>
public sealed record CollectionDto(
    Guid Id,
    string Name,
    int EntryKind,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    Guid[]? LocomotiveIds = null,
    Guid[]? AccessoryIds = null);

/// <summary>
/// Every member is required, including the nested State, so building this record needs a
/// DigitalSystemRuntimeState.
/// </summary>
public sealed record DigitalSystemDto(
    Guid Id,
    string Name,
    string Vendor,
    string Firmware,
    string TransportType,
    Guid? TrainDataSystemId,
    string ConnectionString,
    string Parameters,
    bool DietzActive,
    string DietzMode,
    bool DietzAccessoryAltStop,
    bool DietzAccessoryAltStopEdge,
    int? BidibPortType,
    int? BidibBaudRateKbit,
    string AccessoryRepeatStrategy,
    int DefaultAccessoryRepeat,
    int SwitchCommandIntervalMs,
    bool ClearInitOnStartup,
    bool ReportButtons,
    bool ReportPendingTurnouts,
    bool OccNextGen,
    bool LbSequential,
    int LocomotiveProtocol,
    int MrDiagAddressing,
    int TransporterTimeoutMs,
    int TransporterRetries,
    string CustomSettings,
    bool Enabled,
    DigitalSystemRuntimeState State);

public sealed record SetupDigitalSystemDto(DigitalSystemDto System, int SortOrder, bool ImportedDatabaseSource);
/// <summary>
/// DecoderType and MfxUid may be omitted and then default to null.
/// </summary>
public sealed record LocomotiveDigitalBindingDto(Guid Id, Guid DigitalSystemId, int Channel, string? DecoderType = null, int? MfxUid = null);
public sealed record AccessoryDigitalBindingDto(Guid Id, Guid DigitalSystemId, int Address);
/// <summary>
/// InvalidationKind is the only optional member and defaults to null.
/// </summary>
public sealed record DigitalSystemRuntimeState(string ReloadSignatureActive, string ReloadSignatureInactive, Guid? ActiveSetupId, DateTime? ActivatedAt, string? ActivationError, string Status, string Message, DateTime CheckedAt, string? InvalidationKind = null);
public sealed record FeedbackControlSnapshot(string Server, int FrameCount, int TurnoutBitCount, int OccupancyBitCount, int LocomotiveDiagnosisBitCount, DateTime? LastUpdatedAt, string Status);
public sealed record DigitalSystemConnectionTestDto(Guid? DigitalSystemId, string TransportType, string Parameters, int? BidibPortType, string Vendor, string Firmware, bool Succeeded, string Message, DateTime DurationUtc);
