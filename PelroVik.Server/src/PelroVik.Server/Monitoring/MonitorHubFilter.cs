/*
 * Observes every call on the control hub. On connect, the client is registered in the status
 * registry, with optional client metadata read from the query string. Each method call updates the
 * client's last activity as a heartbeat, a driving command or a plain interaction, and is then
 * recorded with its serialized arguments and outcome. On disconnect, the client is removed and the
 * outcome is recorded. Heartbeats skip the monitor. Each client gets its own monitor system id,
 * built from its connection id.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using PelroVik.Contracts;
using PelroVik.Server.Runtime;

namespace PelroVik.Server.Monitoring;

/// <summary>Records the control hub's connections and invocations in the monitor and the client status registry.</summary>
public sealed class MonitorHubFilter(CommunicationMonitor monitor, ClientStatusRegistry clients, LocomotiveRuntimeRegistry locomotives, TimeProvider clock) : IHubFilter
{
    public const string Channel = "SignalR";

    public async ValueTask<object?> InvokeMethodAsync(HubInvocationContext context, Func<HubInvocationContext, ValueTask<object?>> next)
    {
        var id = context.Context.ConnectionId;
        // Falls back to the connection id when the registry has no entry, so records still carry a
        // name.
        var name = clients.Find(id)?.Name ?? id;
        var method = context.HubMethodName;
        if (method.Contains("Heartbeat", StringComparison.OrdinalIgnoreCase))
        {
            // Heartbeats only refresh the client status; they are not recorded in the monitor.
            clients.Heartbeat(id);
            return await next(context);
        }

        // Only the first ControlCommandRequest argument is used. The locomotive name is looked up
        // in the current runtime snapshot and stays null when the id is not found there.
        if (context.HubMethodArguments.OfType<ControlCommandRequest>().FirstOrDefault() is { } command)
        {
            clients.Driving(id, new ClientDrivingCommand(
                method,
                clock.GetUtcNow(),
                command.LocomotiveId,
                locomotives.Snapshot().Locomotives.FirstOrDefault(locomotive => locomotive.Data.Id == command.LocomotiveId)?.Data.Name,
                command.Speed,
                command.Direction,
                command.FunctionNumber,
                command.On));
        }
        else
        {
            clients.Interaction(id);
        }

        // Serialized before the call, so the recorded arguments are the ones received.
        var payload = Serialize(context.HubMethodArguments);
        try
        {
            var result = await next(context);
            monitor.Record(SystemId(id), name, Channel, "in", method, id, "ok", payload);
            return result;
        }
        catch (Exception exception)
        {
            // HubException messages are meant for the caller and are kept. Any other exception,
            // including cancellation, is reduced to its type name. The exception is rethrown after
            // recording.
            monitor.Record(SystemId(id), name, Channel, "in", method, id, exception is HubException ? "rejected: " + exception.Message : "error: " + exception.GetType().Name, payload);
            throw;
        }
    }

    public async Task OnConnectedAsync(HubLifetimeContext context, Func<HubLifetimeContext, Task> next)
    {
        var connection = context.Context;
        var http = connection.GetHttpContext();
        var query = http?.Request.Query;
        // Missing, empty or whitespace-only query values all become null.
        string? Value(string key) => query is not null && query.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.ToString() : null;
        var version = Value("clientVersion");
        // Metadata is built only when clientVersion is present. Without it the client is named
        // "Web client" and carries no metadata.
        var metadata = version is null
            ? null
            : new ClientConnectionMetadata(version, Value("clientName"), Value("clientPlatform"), Value("clientPlatformVersion"), Value("clientDevice"), Value("clientArchitecture"));
        // The endpoint is empty when there is no HTTP context or no remote address.
        var endpoint = http?.Connection.RemoteIpAddress is { } address ? $"{address}:{http.Connection.RemotePort}" : "";
        var userAgent = http?.Request.Headers.UserAgent.ToString() ?? "";
        var client = clients.Connected(
            connection.ConnectionId,
            metadata?.Name ?? "Web client",
            connection.User?.Identity?.Name ?? "",
            endpoint,
            userAgent,
            metadata);
        // The client is registered before the rest of the pipeline runs, so it is already known to
        // it; the monitor entry is written only after the pipeline completes.
        await next(context);
        monitor.Record(SystemId(client.Id), client.Name, Channel, "in", "Connected", client.Id, "ok", $"{endpoint} {userAgent}".Trim());
    }

    public async Task OnDisconnectedAsync(HubLifetimeContext context, Exception? exception, Func<HubLifetimeContext, Exception?, Task> next)
    {
        var id = context.Context.ConnectionId;
        // The name is captured before Disconnected removes the registry entry.
        var name = clients.Find(id)?.Name ?? id;
        try
        {
            await next(context, exception);
        }
        finally
        {
            // Runs in finally, so the client is removed and the disconnect recorded even if the
            // rest of the pipeline throws. A disconnect with an exception records its type name.
            clients.Disconnected(id);
            monitor.Record(SystemId(id), name, Channel, "in", "Disconnected", id, exception is null ? "ok" : "error: " + exception.GetType().Name);
        }
    }

    private static string SystemId(string connectionId) => "client:" + connectionId;

    private static string Serialize(IReadOnlyList<object?> arguments)
    {
        try
        {
            return JsonSerializer.Serialize(arguments, JsonSerializerOptions.Web);
        }
        catch (Exception exception) when (exception is NotSupportedException or InvalidOperationException)
        {
            // Arguments that cannot be serialized are listed by type name instead, for example
            // "ControlCommandRequest, null".
            return string.Join(", ", arguments.Select(argument => argument?.GetType().Name ?? "null"));
        }
    }
}
