/*
 * Defines the request and response records exchanged for model-railway style accessories, their
 * catalog templates, multi-step routes and running route executions, plus simulator state and
 * failure shapes. Requests carry client input. DTOs carry server state, and three of them have
 * FromEntity factories that copy persistence entities field by field. AccessoryDto derives
 * Availability and Health strings from entity flags. AccessoryControlSnapshot and
 * AccessoryRuntimeUpdate bundle these DTOs into a full view or a single change.
 */
using System.Text.Json;

namespace PelroVik.Contracts;

/// <summary>
/// Kind, CommandMode and the binding's AddressMode are free strings, not enums, so any value passes
/// through these records unchecked. DigitalBinding may be null when no digital address is given.
/// </summary>
public sealed record AccessoryRequest(string Name, string? Description, string Kind, string CommandMode, string? CatalogArticleId, string? Tags,
    bool IsFavorite, Guid? BaseLibraryId, string? SelectedImagePath, AccessoryDigitalBindingRequest? DigitalBinding);

public sealed record AccessoryDigitalBindingRequest(Guid SystemId, int DecoderAddress, int Channel, string AddressMode, bool Enabled);

/// <summary>
/// Adds runtime state, last error and last state source to the fields of the binding request.
/// </summary>
public sealed record AccessoryDigitalBindingDto(Guid SystemId, int DecoderAddress, int Channel, string AddressMode, bool Enabled,
    DigitalSystemRuntimeState State, string? LastError, string? Description, string? LastStateSource);

/// <summary>
/// Availability, Health and CommandSequencePolicy are plain strings; FromEntity shows the values it
/// produces for the first two.
/// </summary>
public sealed record AccessoryDto(Guid Id, Guid LibraryId, string Name, string? Description, string Kind, string CommandMode, string? CatalogArticleId,
    string? Tags, bool IsFavorite, Guid? BaseLibraryId, string? ImageUrl, string? RequestedState, string? ActualState, bool CommandPending,
    string Availability, string Health, DateTimeOffset CreatedAtUtc, DigitalSystemRuntimeState? DigitalState, string? DigitalError, DateTimeOffset? LastCommandAtUtc,
    string CommandSequencePolicy) {
    /// <summary>
    /// ImageUrl comes from the imageUrl argument, not the entity, and DigitalState and DigitalError
    /// are always null here, so callers set them if needed. Health gives compensation priority over
    /// pending: CompensationNeeded true with CommandPending true yields "compensation",
    /// CompensationNeeded false with CommandPending true yields "pending", and both false yields
    /// "ok". Availability is "deprecated" whenever DeprecatedAtUtc has a value.
    /// </summary>
    public static AccessoryDto FromEntity(Entities.AccessoryEntity item, string? imageUrl = null) => new(item.Id, item.LibraryId, item.Name, item.Description,
        item.Kind, item.CommandMode, item.CatalogArticleId, item.Tags, item.IsFavorite, item.BaseLibraryId, imageUrl, item.RequestedState, item.ActualState,
        item.CommandPending, item.DeprecatedAtUtc == null ? "available" : "deprecated", item.CompensationNeeded ? "compensation" : item.CommandPending ? "pending" : "ok",
        item.CreatedAtUtc, null, null, item.LastCommandAtUtc, item.CommandSequencePolicy);
}

/// <summary>
/// LibraryId is nullable, so a catalog entry may belong to no library. StatesJson keeps the allowed
/// states as a raw JSON string.
/// </summary>
public sealed record AccessoryCatalogDto(Guid Id, Guid? LibraryId, string Name, string? Description, string Kind, string CommandMode, string AddressMode,
    bool AllowsColor, bool AllowsPattern, string StatesJson, string? Tags, string? DefaultImagePath, string Source) {
    /// <summary>
    /// DefaultImagePath is filled from the imageUrl argument, so it is null unless the caller
    /// resolves one.
    /// </summary>
    public static AccessoryCatalogDto FromEntity(Entities.AccessoryCatalogEntity item, string? imageUrl = null) => new(item.Id, item.LibraryId, item.Name, item.Description,
        item.Kind, item.CommandMode, item.AddressMode, item.AllowsColor, item.AllowsPattern, item.StatesJson, item.Tags, imageUrl, item.Source);
}

/// <summary>
/// Steps may be null, which this record does not distinguish from an empty list.
/// </summary>
public sealed record AccessoryRouteRequest(string Name, string? Description, string? Tags, bool IsFavorite, Guid? BaseLibraryId, string? SelectedImagePath,
    IReadOnlyCollection<AccessoryRouteStepRequest>? Steps);

/// <summary>
/// Sequence orders the steps within a route. Uniqueness or gaps are not enforced by this record.
/// </summary>
public sealed record AccessoryRouteStepRequest(Guid AccessoryId, string TargetState, int Sequence);

public sealed record AccessoryRouteStepResult(Guid Id, Guid StepId, string Status, string Message, int DurationMs, string? Details, string? TargetState);

/// <summary>
/// The DTO reuses AccessoryRouteStepRequest for its steps. LastResult holds the step results of the
/// previous run.
/// </summary>
public sealed record AccessoryRouteDto(Guid Id, Guid LibraryId, string Name, string? Description, string? Tags, bool IsFavorite, Guid? BaseLibraryId, string? ImageUrl,
    IReadOnlyCollection<AccessoryRouteStepRequest> Steps, IReadOnlyCollection<AccessoryRouteStepResult> LastResult, DateTimeOffset CreatedAtUtc, DateTimeOffset? UpdatedAtUtc);

/// <summary>
/// CatalogItems is nullable, so a snapshot may omit the catalog while still listing accessories,
/// routes and active executions.
/// </summary>
public sealed record AccessoryControlSnapshot(
    IReadOnlyCollection<AccessoryDto> Accessories,
    IReadOnlyCollection<AccessoryRouteDto> Routes,
    IReadOnlyCollection<AccessoryCatalogDto>? CatalogItems,
    IReadOnlyCollection<AccessoryRouteExecution> ActiveExecutions);

/// <summary>
/// One update may carry an accessory, a route or an execution, each with its id. Deleted marks the
/// referenced item as removed, so its payload can be null.
/// </summary>
public sealed record AccessoryRuntimeUpdate(Guid? AccessoryId, AccessoryDto? Accessory, Guid? RouteId, AccessoryRouteDto? Route,
    AccessoryRouteExecution? Execution, bool Deleted);

public sealed record AccessoryCommandRequest(string? TargetState);

public sealed record AccessoryRouteExecutionRequest(Guid? SessionId);

/// <summary>
/// Besides counters and overall state, the Current* fields describe the step in progress: its
/// accessory, timeout phase and status flags. Nullable ones stay null when the accessory does not
/// report that value.
/// </summary>
public sealed record AccessoryRouteExecution(Guid Id, Guid RouteId, Guid OwnerUserId, string State, string TriggerSource, string Message, int TotalSteps,
    int CompletedSteps, int FailedSteps, int CurrentSequence, int CurrentSegmentNumber, int AttemptCount, int SegmentRetryCount, string? CurrentAccessoryName,
    string? CurrentAccessoryType, string? CurrentAccessoryStatus, string? CurrentAccessoryFault, string? CurrentAccessoryImageUrl, string Health, DateTimeOffset StartedAtUtc,
    DateTimeOffset UpdatedAtUtc, bool CancelRequested, string WaitingReason, string RouteResultStatus, string? CurrentTimeoutPhase, int? CurrentTimeoutElapsedMs,
    int? CurrentTimeoutLimitMs, bool CurrentStopCommandAccepted, bool CurrentStopCommandWriteMissing, bool CurrentAccessoryErrorFlag,
    bool CurrentRouteElementLockedError, bool CurrentAllowedToSwitchFlagSet, bool CurrentAllowedToDriveFlagError, bool CurrentAllowedToDriveFlagSet,
    string? CurrentSpeedCode, string? CurrentSectionSpeedCode, bool? CurrentSafetyRoutePassed, bool? CurrentProtectedRouteId, bool? CurrentProtectionLight,
    string? CurrentAccessoryStateCode, string? CurrentSubAccessoryStateCode, int? CurrentStableStateSeconds, int? CurrentClearNotificationCount,
    bool CompensationNeeded, string? CompensationStatus, int? CompensationCommandId, string? CompensationError, IReadOnlyCollection<AccessoryRouteStepResult> Results) {
    /// <summary>
    /// Results is always empty in the returned record. A caller that needs step results adds them
    /// afterwards, for example with a with-expression.
    /// </summary>
    public static AccessoryRouteExecution FromEntity(Entities.AccessoryRouteExecutionEntity item) => new(item.Id, item.RouteId, item.OwnerUserId, item.State,
        item.TriggerSource, item.Message, item.TotalSteps, item.CompletedSteps, item.FailedSteps, item.CurrentSequence, item.CurrentSegmentNumber, item.AttemptCount,
        item.SegmentRetryCount, item.CurrentAccessoryName, item.CurrentAccessoryType, item.CurrentAccessoryStatus, item.CurrentAccessoryFault,
        item.CurrentAccessoryImageUrl, item.Health, item.StartedAtUtc, item.UpdatedAtUtc, item.CancelRequested, item.WaitingReason, item.RouteResultStatus,
        item.CurrentTimeoutPhase, item.CurrentTimeoutElapsedMs, item.CurrentTimeoutLimitMs, item.CurrentStopCommandAccepted, item.CurrentStopCommandWriteMissing,
        item.CurrentAccessoryErrorFlag, item.CurrentRouteElementLockedError, item.CurrentAllowedToSwitchFlagSet, item.CurrentAllowedToDriveFlagError, item.CurrentAllowedToDriveFlagSet,
        item.CurrentSpeedCode, item.CurrentSectionSpeedCode, item.CurrentSafetyRoutePassed, item.CurrentProtectedRouteId, item.CurrentProtectionLight,
        item.CurrentAccessoryStateCode, item.CurrentSubAccessoryStateCode, item.CurrentStableStateSeconds, item.CurrentClearNotificationCount,
        item.CompensationNeeded, item.CompensationStatus, item.CompensationCommandId, item.CompensationError, [])
    {
    };
}

public sealed record SimulatorAccessoryState(bool PowerOn, string? RequestedState, string? ActualState, bool CommandPending, Guid? ActiveExecutionId,
    string? LastExecutionStatus, string? Availability, string Health, string? CurrentAccessoryName, string? CurrentAccessoryType, string? CurrentAccessoryStatus,
    string? CurrentAccessoryFault, string? Message, DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Every field is nullable, so a failure description sets only the aspects it wants to change.
/// </summary>
public sealed record SimulatorAccessoryFailure(string? State, string? Status, string? Fault, string? Message, bool? TimeoutExpected, bool? AllowPartialSuccess);
