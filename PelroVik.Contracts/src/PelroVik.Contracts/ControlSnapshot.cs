/*
 * Records bundling one control context's locomotives, each with data, functions, runtime state and
 * optional digital binding, under a revision and active setup.
 */
namespace PelroVik.Contracts;

public sealed record ControlLocomotive(
    LocomotiveDto Data,
    IReadOnlyList<FunctionDto> Functions,
    LocomotiveRuntimeState Runtime,
    LocomotiveDigitalBindingDto? DigitalBinding = null);

/// <summary>
/// ContentReady defaults to true and DigitalSystemId to null when omitted.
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
