/*
 * Immutable record describing one connected client: identity, user, endpoint, connection and
 * activity times, and its last driving command.
 */
namespace PelroVik.Contracts;

/// <summary>
/// The five trailing parameters default to null, so callers may omit them; the two nullable
/// timestamps have no default and must always be passed, possibly as null.
/// </summary>
public sealed record ConnectedClientStatus(
    string Id,
    string Kind,
    string Name,
    string UserName,
    string Endpoint,
    string UserAgent,
    DateTimeOffset ConnectedAtUtc,
    DateTimeOffset? LastInteractionUtc,
    DateTimeOffset? LastHeartbeatUtc,
    ClientDrivingCommand LastDrivingCommand,
    string? Version = null,
    string? Platform = null,
    string? PlatformVersion = null,
    string? Device = null,
    string? Architecture = null
);
