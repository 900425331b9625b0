/*
 * Declares the asynchronous notifications a status client can receive, one method per kind of
 * change: whole snapshots for controls, accessories and feedback, plus single updates for system
 * status, active setup, locomotives, accessories, route executions and the digital system.
 */
using PelroVik.Contracts;

namespace PelroVik.Server.Services;

public interface ISystemStatusClient
{
    Task SystemStatusChanged(SystemStatus status);
    Task ActiveSetupChanged(ActiveSetupResponse activeSetup);
    Task ControlSnapshotChanged(ControlSnapshot snapshot);
    Task LocomotiveRuntimeStateChanged(LocomotiveRuntimeUpdate update);
    /// <summary>
    /// Takes the same payload type as the runtime-state callback, so which method is called is what
    /// marks an availability change.
    /// </summary>
    Task LocomotiveAvailabilityChanged(LocomotiveRuntimeUpdate update);
    Task AccessorySnapshotChanged(AccessoryControlSnapshot snapshot);
    Task AccessoryStateChanged(AccessoryRuntimeUpdate update);
    /// <summary>
    /// Like the locomotive pair, shares its payload type with the state callback above.
    /// </summary>
    Task AccessoryAvailabilityChanged(AccessoryRuntimeUpdate update);
    Task AccessoryRouteExecutionChanged(AccessoryRouteExecution execution);
    Task DigitalSystemStateChanged(DigitalSystemRuntimeState state);
    Task FeedbackSnapshotChanged(FeedbackControlSnapshot snapshot);
}
