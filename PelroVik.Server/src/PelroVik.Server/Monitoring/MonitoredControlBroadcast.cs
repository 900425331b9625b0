/*
 * Implements the status client interface on the server side. Each broadcast method serializes its
 * payload with the web JSON options, sends it to all clients of the control hub, and records one
 * outgoing monitor entry. Every entry uses the shared system "clients" and is named after the
 * method that sent it. The outcome is "ok" or the exception's type name. Failures are rethrown
 * after recording, so callers still see them.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using PelroVik.Contracts;
using PelroVik.Server.Services;

namespace PelroVik.Server.Monitoring;

/// <summary>Sends the control broadcasts to every /hubs/control client and records each in the communication monitor.</summary>
public sealed class MonitoredControlBroadcast(IHubContext<ControlHub, ISystemStatusClient> hub, CommunicationMonitor monitor) : ISystemStatusClient
{
    /// <summary>
    /// Each method passes its own name as the monitor operation and a lambda that makes the
    /// matching call on the hub's client proxy.
    /// </summary>
    public Task SystemStatusChanged(SystemStatus status) => Send(nameof(SystemStatusChanged), status, clients => clients.SystemStatusChanged(status));
    public Task ActiveSetupChanged(ActiveSetupResponse activeSetup) => Send(nameof(ActiveSetupChanged), activeSetup, clients => clients.ActiveSetupChanged(activeSetup));
    public Task ControlSnapshotChanged(ControlSnapshot snapshot) => Send(nameof(ControlSnapshotChanged), snapshot, clients => clients.ControlSnapshotChanged(snapshot));
    public Task LocomotiveRuntimeStateChanged(LocomotiveRuntimeUpdate update) => Send(nameof(LocomotiveRuntimeStateChanged), update, clients => clients.LocomotiveRuntimeStateChanged(update));
    public Task LocomotiveAvailabilityChanged(LocomotiveRuntimeUpdate update) => Send(nameof(LocomotiveAvailabilityChanged), update, clients => clients.LocomotiveAvailabilityChanged(update));
    public Task AccessorySnapshotChanged(AccessoryControlSnapshot snapshot) => Send(nameof(AccessorySnapshotChanged), snapshot, clients => clients.AccessorySnapshotChanged(snapshot));
    public Task AccessoryStateChanged(AccessoryRuntimeUpdate update) => Send(nameof(AccessoryStateChanged), update, clients => clients.AccessoryStateChanged(update));
    public Task AccessoryAvailabilityChanged(AccessoryRuntimeUpdate update) => Send(nameof(AccessoryAvailabilityChanged), update, clients => clients.AccessoryAvailabilityChanged(update));
    public Task AccessoryRouteExecutionChanged(AccessoryRouteExecution execution) => Send(nameof(AccessoryRouteExecutionChanged), execution, clients => clients.AccessoryRouteExecutionChanged(execution));
    public Task DigitalSystemStateChanged(DigitalSystemRuntimeState state) => Send(nameof(DigitalSystemStateChanged), state, clients => clients.DigitalSystemStateChanged(state));
    public Task FeedbackSnapshotChanged(FeedbackControlSnapshot snapshot) => Send(nameof(FeedbackSnapshotChanged), snapshot, clients => clients.FeedbackSnapshotChanged(snapshot));

    private async Task Send<T>(string operation, T payload, Func<ISystemStatusClient, Task> send)
    {
        // Serialized before sending, so the same text is recorded whether sending succeeds or
        // fails. A payload that cannot be serialized throws here, before anything is sent and
        // without a monitor entry.
        var json = JsonSerializer.Serialize(payload, JsonSerializerOptions.Web);
        try
        {
            // Sends to every connected client at once; no single connection is targeted.
            await send(hub.Clients.All);
            // Recorded with no correlation id, since one broadcast belongs to no single
            // connection.
            monitor.Record("clients", "All clients", MonitorHubFilter.Channel, "out", operation, null, "ok", json);
        }
        catch (Exception exception)
        {
            monitor.Record("clients", "All clients", MonitorHubFilter.Channel, "out", operation, null, "error: " + exception.GetType().Name, json);
            throw;
        }
    }
}
