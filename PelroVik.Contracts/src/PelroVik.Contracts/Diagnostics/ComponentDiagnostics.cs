/*
 * Immutable record bundling a timestamped view of server, adapter and connected-client
 * diagnostics.
 */
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record ComponentDiagnosticsSnapshot(
    DateTimeOffset GeneratedAtUtc,
    ServerComponentDiagnostics Server,
    IReadOnlyList<AdapterStatus> Adapters,
    IReadOnlyList<ConnectedClientStatus> Clients);
