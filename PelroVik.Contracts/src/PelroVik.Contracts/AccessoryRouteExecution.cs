/*
 * Immutable records carry a request to run an accessory route, the outcome of each accessory step,
 * and the whole execution that holds those step results.
 */
namespace PelroVik.Contracts;

public sealed record AccessoryRouteExecutionRequest(Guid CommandId, Guid RouteId, Guid? ContextId = null);

public sealed record AccessoryRouteStepResult(
    Guid CommandId,
    Guid AccessoryId,
    string Name,
    string TargetState,
    int Sequence,
    string Status,
    string? Error = null);

/// <summary>
/// Unlike the request, ContextId cannot be null here, and FinishedUtc may be left out, which leaves
/// it null.
/// </summary>
public sealed record AccessoryRouteExecution(
    Guid ExecutionId,
    Guid RouteId,
    string Name,
    Guid TrackPlanId,
    Guid RuntimeId,
    Guid ContextId,
    long Version,
    string Status,
    IReadOnlyList<AccessoryRouteStepResult> Steps,
    DateTimeOffset StartedUtc,
    DateTimeOffset? FinishedUtc = null);
