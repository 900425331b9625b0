namespace PelroVik.Domain;

/// <summary>
/// Positions an accessory can be driven to, by accessory type, turnout type and signal aspect count,
/// and their stored/API keys.
/// </summary>
public static class AccessoryPositions
{
    /// <summary>
    /// The count of this list fixes how many state mappings an accessory needs. Null or unlisted
    /// turnout types get Straight and Diverging. A signal aspect count of 4 or more gives four
    /// aspects, and anything below 3 gives two.
    /// </summary>
    public static IReadOnlyList<AccessoryPosition> Allowed(AccessoryType type, TurnoutType? turnoutType, int signalAspectCount) => type switch
    {
        AccessoryType.Turnout => turnoutType switch
        {
            TurnoutType.ThreeWay => [AccessoryPosition.Straight, AccessoryPosition.DivergingLeft, AccessoryPosition.DivergingRight],
            TurnoutType.DoubleSlip => [AccessoryPosition.Straight, AccessoryPosition.Cross, AccessoryPosition.Left, AccessoryPosition.Right],
            TurnoutType.DoubleSlipSingleMotor => [AccessoryPosition.Straight, AccessoryPosition.Cross],
            _ => [AccessoryPosition.Straight, AccessoryPosition.Diverging],
        },
        AccessoryType.Signal => signalAspectCount switch
        {
            >= 4 => [AccessoryPosition.Stop, AccessoryPosition.Proceed, AccessoryPosition.Slow, AccessoryPosition.Shunting],
            3 => [AccessoryPosition.Stop, AccessoryPosition.Proceed, AccessoryPosition.Slow],
            _ => [AccessoryPosition.Stop, AccessoryPosition.Proceed],
        },
        _ => [AccessoryPosition.Off, AccessoryPosition.On],
    };

    /// <summary>
    /// Keys are derived from enum member names, so renaming a position changes the stored key.
    /// </summary>
    public static string Key(AccessoryPosition position) => RollingStockValues.Key(position);
}
