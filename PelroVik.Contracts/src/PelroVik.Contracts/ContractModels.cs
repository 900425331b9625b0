/*
 * Defines immutable positional records that carry the JSON payloads for setups, collections,
 * locomotive and accessory control, monitoring, backups, locomotive database images, function
 * templates and media. The records hold no logic. Each one is listed in ContentJsonContext in
 * JsonContracts.3.cs, so it is serialized through that source-generated metadata. Records compare
 * by value, but list and array members compare by reference, so two instances whose lists hold
 * equal contents are not equal.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Every member except the three Guid lists is nullable, so a body can leave scalar settings out. A
/// single DigitalSystemId and a DigitalSystemIds list are both carried.
/// </summary>
public sealed record SetupRequest(
    string? Name,
    string? MonitorScreen,
    int? MonitorIntervalMilliseconds,
    IReadOnlyList<Guid> TrackPanels,
    IReadOnlyList<Guid> Templates,
    Guid? LibraryId,
    Guid? DigitalSystemId,
    IReadOnlyList<Guid> DigitalSystemIds,
    int? InitialSpeedStep,
    int? InitialDirection,
    bool? VisualPrompts);

public sealed record ActivateSetupRequest(Guid? SetupId, RowVersionDto RowVersion);

public sealed record CollectionRequest(string? Name);

public sealed record MembershipRequest(Guid[]? LocomotiveIds);

public sealed record ControlCommandRequest(
    Guid LocomotiveId,
    string Command,
    int? Value,
    Guid? CabControlId);

public sealed record AccessoryControlSnapshot(
    Guid AccessoryId,
    bool On,
    bool RouteActive,
    string State,
    string? AddressText);

public sealed record AccessoryCommandRequest(Guid AccessoryId, string Command);

public sealed record AccessoryRouteExecutionRequest(Guid? RouteId);

public sealed record AccessoryRouteExecution(
    Guid ExecutionId,
    Guid AccessoryId,
    Guid RouteId,
    string Target,
    string Status,
    string? Outcome,
    bool FinalState);

/// <summary>
/// ContentReady defaults to true and DigitalSystemId to null. Constructing a snapshot without them,
/// or reading JSON that lacks those properties, yields these values.
/// </summary>
public sealed record ControlSnapshot(
    Guid RuntimeId,
    Guid ContextId,
    long Revision,
    ActiveSetupResponse ActiveSetup,
    IReadOnlyList<ControlLocomotive> Locomotives,
    Guid? AdapterId,
    bool ContentReady = true,
    Guid? DigitalSystemId = null);

/// <summary>
/// Database, Throttle and Feedback are nullable, while Client and Control are not. ReceivedAtUtc is
/// a string, so its format is whatever the producer writes.
/// </summary>
public sealed record MonitorSnapshot(
    Guid RuntimeId,
    string ReceivedAtUtc,
    ClientStatusSnapshot Client,
    LocomotiveDatabaseSearchDto? Database,
    ThrottleWorkspaceData? Throttle,
    ControlSnapshot Control,
    FeedbackDiagnosticsSnapshot? Feedback,
    IReadOnlyList<string> Notices,
    IReadOnlyList<string> Errors);
/// <summary>
/// LatestSnapshot may be null while HistoricalSnapshots is a list, so an export can hold history
/// with no latest entry.
/// </summary>
public sealed record MonitorExport(
    string ExportedAtUtc,
    MonitorSnapshot? LatestSnapshot,
    IReadOnlyList<MonitorSnapshot> HistoricalSnapshots);

    public sealed record BackupPreviewDto(int ApplicationSchemaVersion, long ResourceCount, long PayloadHash);
    public sealed record BackupRestoreRequest(string? BackupPath, bool ConfirmRestore);
    public sealed record BackupRestoreResult(bool Restored);

public sealed record LocomotiveDatabaseImageDto(
    Guid Id,
    string FileName,
    string ContentType,
    int Width,
    int Height,
    string? Title,
    string? Notes,
    bool IsPrimary,
    long UpdatedSequence);
/// <summary>
/// Unlike LocomotiveDatabaseImageDto, this request has no Id or UpdatedSequence, and FileName and
/// ContentType may be null.
/// </summary>
public sealed record LocomotiveDatabaseImageRequest(string? FileName, string? ContentType, int Width, int Height, string? Title, string? Notes, bool IsPrimary);

public sealed record LocomotiveDatabaseSearchDto(
    IReadOnlyList<LocomotiveDto> Locomotives,
    int Total,
    int Limit,
    int Offset,
    IReadOnlyList<LocomotiveDatabaseFacetDto> Facets);
public sealed record LocomotiveDatabaseFacetDto(string Group, string Title, IReadOnlyList<string> Values);

public sealed record FunctionTemplateRequest(string Name, IReadOnlyList<FunctionRequest> Functions);
public sealed record FunctionTemplateDto(Guid Id, string Name, IReadOnlyList<FunctionDto> Functions);
public sealed record ApplyFunctionTemplateRequest(IReadOnlyList<Guid> LocomotiveIds);

public sealed record MediaDto(Guid Id, string Kind, string FileName, string ContentType, long SizeBytes, string DownloadUrl, long UpdatedSequence);
public sealed record MediaLimitsDto(long MaxImageBytes, long MaxThrottleBytes);
