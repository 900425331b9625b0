/*
 * Record wrapping a frame and its decoded slot data under the Programming category.
 */
namespace PelroVik.Protocol.LocoNet;

public sealed record ProgrammingSlotMessage(LocoNetFrame Value, SlotDataMessage SlotData)
    : LocoNetMessage(Value, LocoNetMessageCategory.Programming, "Programming slot data");
