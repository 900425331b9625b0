/*
 * Records for driving accessories: a full control snapshot, a lighter runtime update, a command
 * request, a route execution request, and the execution result that lists a snapshot per
 * accessory.
 */
namespace PelroVik.Contracts;

/// <summary>
/// Position, Feedback and SlowSwitchOff are nullable, so a snapshot may leave them unset while its
/// other fields are filled.
/// </summary>
public sealed record AccessoryControlSnapshot(
    Guid AccessoryId,
    int Address,
    AccessoryPosition? Position,
    FeedbackState? Feedback,
    bool IsMoving,
    DateTimeOffset LastChanged,
    bool FeedbackConfigured,
    bool FeedbackActive,
    bool? SlowSwitchOff);

/// <summary>
/// Unlike the snapshot, Position is required here and feedback fields are absent.
/// </summary>
public sealed record AccessoryRuntimeUpdate(
    Guid AccessoryId,
    int Address,
    AccessoryPosition Position,
    bool IsMoving,
    DateTimeOffset LastChanged);

public sealed record AccessoryCommandRequest(Guid AccessoryId, AccessoryCommand Command);

/// <summary>
/// DigitalSystemId defaults to null, so a request may name only the route.
/// </summary>
public sealed record AccessoryRouteExecutionRequest(Guid AccessoryRouteId, Guid? DigitalSystemId = null);

/// <summary>
/// FinishedAt and Message are nullable, so an execution can be reported before it has an end time
/// or a message.
/// </summary>
public sealed record AccessoryRouteExecution(
    Guid Id,
    Guid AccessoryRouteId,
    string Name,
    RouteExecutionStatus Status,
    string? Message,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    IReadOnlyList<AccessoryControlSnapshot> Accessories);
