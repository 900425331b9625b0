namespace PelroVik.Domain;

/// <summary>
/// Physical type of a locomotive/rolling stock.
/// </summary>
public enum LocomotiveType
{
    /// <summary>
    /// Electric is zero, so a default value is Electric, not Unknown.
    /// </summary>
    Electric = 0,
    Diesel,
    Steam,
    MultipleUnit,
    Railcar,
    Shunter,
    Other,
    Unknown,
}
