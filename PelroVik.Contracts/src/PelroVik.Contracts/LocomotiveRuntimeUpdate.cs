namespace PelroVik.Contracts;

/// <summary>
/// Represents a loco state change originating from an external cause (simulator, physical station).
/// </summary>
public sealed record LocomotiveRuntimeUpdate(
    Guid RuntimeId,
    Guid ContextId,
    LocomotiveRuntimeState State);
