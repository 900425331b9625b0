namespace PelroVik.Domain;

/// <summary>
/// Operating mode of a locomotive function.
/// Toggle = latched on/off (indicator, light). Momentary = pulse (horn, sound trigger).
/// </summary>
public enum FunctionMode
{
    /// <summary>
    /// Toggle is zero, so a default mode is latched.
    /// </summary>
    Toggle = 0,
    Momentary,
}
