/*
 * Names the broadcast categories the LAN server matches against each client's broadcast flags.
 */
namespace PelroVik.Adapter.Z21Gateway;

public enum Z21GatewayBroadcastKind { Locomotive, Accessory, Driving, System }
