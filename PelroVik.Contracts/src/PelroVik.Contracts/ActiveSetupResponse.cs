namespace PelroVik.Contracts;

/// <summary>
/// Diagnostics payload for GET /api/setups/active. Active setup is the server's
/// runtime state; this payload exposes an opaque identifier for it alongside the
/// configured setup metadata for explicit HTTP consumers.
/// </summary>
/// <param name="Setup">Setup metadata used at startup, or null.</param>
/// <param name="RuntimeId">Diagnostics-only opaque identifier for the runtime activation.</param>
/// <param name="Revision">Not used to synchronize gRPC streams.</param>
public sealed record ActiveSetupResponse(SetupDto? Setup, Guid RuntimeId, long Revision);
