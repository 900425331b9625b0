namespace PelroVik.Adapter.Marklin;

/// <summary>Live Märklin station session health exposed through adapter diagnostics.</summary>
public enum MarklinSessionHealth
{
    /// <summary>No active UDP session has been opened.</summary>
    Offline,
    /// <summary>Initial discovery is in progress.</summary>
    Connecting,
    /// <summary>The session is impaired.</summary>
    Degraded,
    /// <summary>The station is reachable.</summary>
    Online
}

/// <summary>Operational signal state reported by the Control Station.</summary>
public enum MarklinSystemState
{
    /// <summary>
    /// Unknown is the zero value, so an unset state reads as Unknown rather than as a real signal
    /// state.
    /// </summary>
    Unknown,
    Stop,
    Go,
    Halt,
    ShortCircuit
}
