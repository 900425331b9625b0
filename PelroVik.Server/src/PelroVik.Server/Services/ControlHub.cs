using Microsoft.AspNetCore.SignalR;
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Server.Runtime;

namespace PelroVik.Server.Services;

/// <summary>
/// Live control (/hubs/control): reads of the runtime state (Get*, allowed during a restore) and the driving,
/// track-power, accessory and route commands; the state changes are pushed through <see cref="ISystemStatusClient"/>.
/// </summary>
public sealed class ControlHub(
    SystemStatusService status,
    IActiveSetupContext active,
    LocomotiveRuntimeRegistry locomotives,
    AccessoryRuntimeRegistry accessories,
    AccessoryRouteRuntimeService routes,
    DigitalSystemRuntimeRegistry digitalSystem,
    FeedbackRuntimeRegistry feedback) : Hub<ISystemStatusClient>
{
    /// <summary>
    /// The Get* reads only return snapshots. GetSystemStatus is the only one that stops if the
    /// connection aborts.
    /// </summary>
    public Task<SystemStatus> GetSystemStatus() => status.GetAsync(Context.ConnectionAborted);
    public ActiveSetupResponse GetActiveSetup() => active.Snapshot.ToDto();
    public ControlSnapshot GetControlSnapshot() => locomotives.Snapshot();
    public AccessoryControlSnapshot GetAccessorySnapshot() => accessories.Snapshot();
    public IReadOnlyList<AccessoryRouteExecution> GetAccessoryRouteExecutions() => routes.Snapshot();
    public DigitalSystemRuntimeState GetDigitalSystemState() => digitalSystem.Snapshot();
    public FeedbackControlSnapshot GetFeedbackSnapshot() => feedback.Snapshot();
    // The client's keep-alive: the monitor filter records it as the client's last heartbeat.
    public void Heartbeat() { }

    /// <summary>
    /// Every driving command goes through Locomotive and Run, so a refusal always reaches the
    /// client as a HubException that carries the content code.
    /// </summary>
    public ControlCommandResult SetSpeed(ControlCommandRequest request) => Locomotive(LocomotiveCommandKind.SetLocomotiveSpeed, request);
    public ControlCommandResult SetDirection(ControlCommandRequest request) => Locomotive(LocomotiveCommandKind.SetLocomotiveDirection, request);
    public ControlCommandResult SetFunction(ControlCommandRequest request) => Locomotive(LocomotiveCommandKind.SetLocomotiveFunction, request);
    public ControlCommandResult StopLocomotive(ControlCommandRequest request) => Locomotive(LocomotiveCommandKind.StopLocomotive, request);
    public ControlCommandResult EmergencyStopLocomotive(ControlCommandRequest request) => Locomotive(LocomotiveCommandKind.EmergencyStopLocomotive, request);
    public ControlCommandResult EmergencyStopAll(ControlCommandRequest request) => Locomotive(LocomotiveCommandKind.EmergencyStopAll, request);
    public ControlCommandResult ClearEmergencyStop(ControlCommandRequest request) => Locomotive(LocomotiveCommandKind.ClearEmergencyStop, request);

    public ControlCommandResult TrackPowerOn(DigitalSystemCommandRequest request) => System(DigitalSystemCommandKind.TrackPowerOn, request);
    public ControlCommandResult TrackPowerOff(DigitalSystemCommandRequest request) => System(DigitalSystemCommandKind.TrackPowerOff, request);
    public ControlCommandResult EmergencyIdle(DigitalSystemCommandRequest request) => System(DigitalSystemCommandKind.EmergencyIdle, request);

    /// <summary>
    /// Only the Accepted flag of the registry's result goes back to the client.
    /// </summary>
    public ControlCommandResult SetAccessoryState(AccessoryCommandRequest request) => Run(() => accessories.Apply(AccessoryCommandKind.SetAccessoryState, request).Accepted);
    public ControlCommandResult RequestAccessoryState(AccessoryCommandRequest request) => Run(() => accessories.Apply(AccessoryCommandKind.RequestAccessoryState, request).Accepted);
    /// <summary>
    /// A route execution returns its execution record, not a ControlCommandResult. A refusal is
    /// still translated the same way.
    /// </summary>
    public AccessoryRouteExecution ExecuteAccessoryRoute(AccessoryRouteExecutionRequest request) => Run(() => routes.Execute(request));

    private ControlCommandResult Locomotive(LocomotiveCommandKind kind, ControlCommandRequest request) => Run(() => locomotives.Apply(kind, request));
    private ControlCommandResult System(DigitalSystemCommandKind kind, DigitalSystemCommandRequest request) => Run(() => digitalSystem.Apply(kind, request));

    // A refused command reaches the client as its stable content code (as the REST endpoints answer it).
    private static T Run<T>(Func<T> command)
    {
        // Only ContentException is translated. Any other exception propagates unchanged.
        try { return command(); }
        catch (ContentException error) { throw new HubException(error.Code); }
    }
}
