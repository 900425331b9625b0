/*
 * Throttle display and camera enums, plus mutable settings for a throttle function and for a
 * simulator's external function.
 */
namespace PelroVik.Contracts;

public enum ThrottleDisplayMode { List, Select, Dial, Column }

public enum ThrottleCameraCommand { None, Left, Right, Floor, Chase, Overview, Walk, Drive }

public sealed class ThrottleFunctionData
{
    public Guid FunctionId { get; set; }
    public int Output { get; set; }
    public int DecoderFunction { get; set; }
    public string DecoderName { get; set; } = "";
    public bool StatusOutput { get; set; }
    public bool NotDigital { get; set; }
    public ThrottleFunctionType Type { get; set; } = ThrottleFunctionType.Switch;
    /// <summary>
    /// Each instance gets its own expression object, preset to Present mode.
    /// </summary>
    public ThrottleFunctionExpression Expression { get; set; } = new() { Mode = ThrottleFunctionExpressionMode.Present };
}

public sealed class SimulatorExternalFunction
{
    public string? Name { get; set; }
    /// <summary>
    /// The type is a free string defaulting to switch, and Value stays null until it is assigned.
    /// </summary>
    public string Type { get; set; } = "switch";
    public bool? Value { get; set; }
    public bool Active { get; set; }
    public bool Held { get; set; }
    public int Ticks { get; set; }
}
