namespace PelroVik.Domain;

/// <summary>
/// Signal type of a track plan element.
/// </summary>
public enum SignalType
{
    /// <summary>
    /// Main is zero, so a default signal type is Main.
    /// </summary>
    Main = 0,
    Distant,
}
