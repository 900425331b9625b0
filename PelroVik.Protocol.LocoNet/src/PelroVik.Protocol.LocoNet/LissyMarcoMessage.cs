/*
 * Record carrying a LocoNet frame with its decoded sensor address, locomotive address and
 * direction, in the LissyMarco category with a summary naming the sensor and locomotive.
 */
namespace PelroVik.Protocol.LocoNet;

public sealed record LissyMarcoMessage(LocoNetFrame Value, byte MessageType, int SensorAddress, int LocomotiveAddress, bool Direction) : LocoNetMessage(Value, LocoNetMessageCategory.LissyMarco, $"LISSY/MARCo sensor {SensorAddress}: locomotive {LocomotiveAddress}");
