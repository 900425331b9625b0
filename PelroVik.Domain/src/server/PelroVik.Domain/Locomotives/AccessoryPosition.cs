namespace PelroVik.Domain;

/// <summary>
/// Target position of a turnout or signal as driven by a command on the CS3+.
/// </summary>
public enum AccessoryPosition
{
    /// <summary>
    /// Zero, so a default value reads as Unknown; members after it number sequentially.
    /// </summary>
    Unknown = 0,

    // Turnout family
    Straight,
    Diverging,
    Left,
    Right,
    Cross,
    DivergingLeft,
    DivergingRight,
    Off,
    On,

    // Main signal family
    Stop,
    Proceed,
    Slow,
    Shunting,
}
