namespace PelroVik.Domain;

/// <summary>
/// Functional role of a logical "digital system".
/// Flags so that a single system may combine multiple roles.
/// </summary>
[Flags]
public enum DigitalSystemRole
{
    /// <summary>
    /// Each role is a distinct bit; a new role needs the next unused bit.
    /// </summary>
    None = 0,
    LocomotiveControl = 1 << 0,
    AccessoryControl = 1 << 1,
    Feedback = 1 << 2,
    TrackPower = 1 << 3,
}
