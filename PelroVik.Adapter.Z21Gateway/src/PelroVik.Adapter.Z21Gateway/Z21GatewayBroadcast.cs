using PelroVik.Protocol.Z21;

namespace PelroVik.Adapter.Z21Gateway;

/// <summary>A packet the virtual Z21 sends to every client whose broadcast flags (and locomotive subscriptions) want it.</summary>
public sealed record Z21GatewayBroadcast(Z21GatewayBroadcastKind Kind, Z21Packet Packet, int? LocomotiveAddress);
