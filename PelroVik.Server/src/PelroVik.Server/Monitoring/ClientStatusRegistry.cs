/*
 * Keeps the status of each connected hub client in a concurrent dictionary keyed by connection id,
 * with times stamped from the injected clock. Connected creates an entry, the update methods
 * replace it with a modified copy, and Disconnected removes it. Updates for an unknown or removed
 * id do nothing.
 */
using System.Collections.Concurrent;
using PelroVik.Contracts;

namespace PelroVik.Server.Monitoring;

/// <summary>The clients connected to the control hub, with their last interaction, heartbeat and driving command.</summary>
public sealed class ClientStatusRegistry(TimeProvider clock)
{
    private readonly ConcurrentDictionary<string, ConnectedClientStatus> clients = new(StringComparer.Ordinal);

    public ConnectedClientStatus Connected(
        string id,
        string name,
        string userName,
        string endpoint,
        string userAgent,
        ClientConnectionMetadata? metadata)
    {
        var now = clock.GetUtcNow();
        var client = new ConnectedClientStatus(
            id,
            metadata is null ? "web" : "app",
            name,
            userName,
            endpoint,
            userAgent,
            now,
            null,
            null,
            new ClientDrivingCommand("none", now),
            metadata?.Version,
            metadata?.Platform,
            metadata?.PlatformVersion,
            metadata?.Device,
            metadata?.Architecture);
        // An id that connects again replaces its earlier entry, which resets all its timestamps.
        clients[id] = client;
        return client;
    }

    public void Disconnected(string id) => clients.TryRemove(id, out _);

    public void Interaction(string id) => Update(id, client => client with { LastInteractionUtc = clock.GetUtcNow() });

    public void Heartbeat(string id) => Update(id, client => client with { LastHeartbeatUtc = clock.GetUtcNow() });

    /// <summary>
    /// Driving takes the interaction time from the command's own timestamp rather than from the
    /// clock.
    /// </summary>
    public void Driving(string id, ClientDrivingCommand command) =>
        Update(id, client => client with { LastInteractionUtc = command.TimestampUtc, LastDrivingCommand = command });

    public ConnectedClientStatus? Find(string id) => clients.TryGetValue(id, out var client) ? client : null;

    /// <summary>
    /// The list is sorted by connection time, then by id, so clients that connected at the same
    /// instant keep a stable order.
    /// </summary>
    public IReadOnlyList<ConnectedClientStatus> Clients() =>
        clients.Values.OrderBy(client => client.ConnectedAtUtc).ThenBy(client => client.Id, StringComparer.Ordinal).ToArray();

    public ClientStatusSnapshot Snapshot() => new(clock.GetUtcNow(), Clients());

    private void Update(string id, Func<ConnectedClientStatus, ConnectedClientStatus> change)
    {
        // This is a compare-and-swap loop: if another thread replaced the entry in between,
        // TryUpdate fails and change runs again on the fresh entry, and if the id is gone the loop
        // simply ends.
        while (clients.TryGetValue(id, out var current))
        {
            if (clients.TryUpdate(id, change(current), current))
            {
                return;
            }
        }
    }
}
