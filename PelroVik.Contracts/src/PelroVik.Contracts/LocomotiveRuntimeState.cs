/*
 * Records holding a locomotive's runtime view: desired versus observed speed, direction and
 * function states, plus availability, emergency stop, version and command timing.
 */
namespace PelroVik.Contracts;

public sealed record FunctionRuntimeState(
    int FunctionNumber,
    string State,
    string DesiredState,
    string Confidence = "unknown");

public sealed record LocomotiveRuntimeState(
    Guid LocomotiveId,
    double? DesiredSpeed,
    double? ObservedSpeed,
    string? DesiredDirection,
    string? ObservedDirection,
    IReadOnlyList<FunctionRuntimeState> FunctionStates,
    string Availability,
    bool EmergencyStopped,
    long Version,
    DateTimeOffset? LastCommandUtc,
    DateTimeOffset? LastObservedUpdateUtc,
    string? LastCommandError = null,
    bool Busy = false);
