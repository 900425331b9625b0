namespace PelroVik.Domain;

/// <summary>
/// Discriminator for <see cref="LocomotiveVisual"/>: whether the user picked one of the
/// bundled standard symbols (drawn by the client) or uploaded their own PNG.
/// </summary>
public enum LocomotiveVisualType
{
    /// <summary>
    /// Zero, so a default visual is a standard symbol.
    /// </summary>
    StandardSymbol = 0,
    CustomImage,
}
