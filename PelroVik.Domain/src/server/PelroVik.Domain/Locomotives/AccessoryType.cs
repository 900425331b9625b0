namespace PelroVik.Domain;

/// <summary>
/// Type of accessory that can have been commanded on the CS3+ (turnout, signal, relay, light).
/// </summary>
public enum AccessoryType
{
    /// <summary>
    /// Turnout is zero, so a default value means Turnout.
    /// </summary>
    Turnout = 0,
    Signal,
    Relay,
    Light,
    Other,
}
