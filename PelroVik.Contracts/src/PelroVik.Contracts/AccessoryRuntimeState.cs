/*
 * Immutable snapshot pairing one accessory's desired and observed state with availability and a
 * version; CommandStatus, ObservationSource, Error and LockedByRouteId take defaults when omitted.
 */
namespace PelroVik.Contracts;

public sealed record AccessoryRuntimeState(
    Guid AccessoryId,
    string DesiredState,
    string ObservedState,
    string Availability,
    long Version,
    DateTimeOffset? LastCommandUtc,
    DateTimeOffset? LastObservedUpdateUtc,
    string CommandStatus = "idle",
    string? Error = null,
    string ObservationSource = "unknown",
    Guid? LockedByRouteId = null);
