/*
 * Immutable snapshot pairing its generation time with a read-only list of client statuses.
 */
namespace PelroVik.Contracts;

public sealed record ClientStatusSnapshot(
    DateTimeOffset GeneratedAtUtc,
    IReadOnlyList<ConnectedClientStatus> Clients
);
