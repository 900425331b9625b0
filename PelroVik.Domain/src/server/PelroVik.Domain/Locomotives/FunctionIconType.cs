namespace PelroVik.Domain;

/// <summary>
/// Indicates whether a function's icon is a built-in CS3+ icon (identified by name)
/// or a user-uploaded custom image (identified by an ImageId).
/// </summary>
public enum FunctionIconType
{
    /// <summary>
    /// BuiltIn is zero, so a default value means a built-in icon.
    /// </summary>
    BuiltIn = 0,
    Custom,
}
