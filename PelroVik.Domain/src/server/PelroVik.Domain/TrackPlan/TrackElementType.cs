namespace PelroVik.Domain;

/// <summary>
/// Type of a track plan element.
/// </summary>
public enum TrackElementType
{
    /// <summary>
    /// Values are implicit and sequential; inserting a type renumbers every type after it.
    /// </summary>
    Straight = 0,
    Curve,
    Turnout,
    Crossing,
    BufferStop,
    Signal,
    Accessory,
    Text,
    Platform,
    Connector,
    AccessoryRoute,
}
