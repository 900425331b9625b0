namespace PelroVik.Protocol.LocoNet;

/// <summary>
/// Coarse routing category for a LocoNet message.
/// </summary>
public enum LocoNetMessageCategory
{
    /// <summary>
    /// Values are implicit, starting at 0 for Locomotive, so inserting a member renumbers every
    /// member after it.
    /// </summary>
    Locomotive,
    Slots,
    EnhancedSlots,
    Functions,
    Switches,
    Sensors,
    System,
    Consists,
    Dispatch,
    PeerTransfer,
    ImmediatePacket,
    Programming,
    FastClock,
    MultiSense,
    LissyMarco,
    Unknown
}
