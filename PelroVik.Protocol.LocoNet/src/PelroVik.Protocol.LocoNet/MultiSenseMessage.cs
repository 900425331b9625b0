/*
 * Record pairing a LocoNet frame with board, zone and transponder fields, summarized in the
 * MultiSense category.
 */
namespace PelroVik.Protocol.LocoNet;

public sealed record MultiSenseMessage(LocoNetFrame Value, byte MessageType, int BoardAddress, int Zone, int TransponderAddress) : LocoNetMessage(Value, LocoNetMessageCategory.MultiSense, $"MultiSense board {BoardAddress} zone {Zone}: transponder {TransponderAddress}");
