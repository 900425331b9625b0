/*
 * Immutable adapter report: identity, type and version, protocol version, host, status text,
 * connection and heartbeat times, and optional capabilities, reason and hardware details.
 */
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record AdapterStatus(
    Guid AdapterId,
    string AdapterType,
    string AdapterVersion,
    uint ProtocolVersion,
    string Hostname,
    string DisplayName,
    string Status,
    AdapterCapabilities? Capabilities,
    DateTimeOffset ConnectedAtUtc,
    DateTimeOffset? LastHeartbeatUtc,
    string? Reason,
    AdapterHardwareStatus? Hardware = null);
