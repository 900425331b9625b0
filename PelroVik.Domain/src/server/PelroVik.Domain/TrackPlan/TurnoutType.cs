namespace PelroVik.Domain;

/// <summary>
/// Turnout type of a track plan element.
/// </summary>
public enum TurnoutType
{
    /// <summary>
    /// Inserting before Other would renumber Other and every type after it.
    /// </summary>
    Simple = 0,
    Left,
    Right,
    ThreeWay,
    DoubleSlip,
    SingleSlip,
    Other,
    DoubleSlipSingleMotor,
    CurvedLeft,
    CurvedRight,
}
