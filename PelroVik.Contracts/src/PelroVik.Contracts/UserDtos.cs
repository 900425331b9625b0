/*
 * Immutable records carry user identity, permissions, login and user-edit requests, and
 * UserPermissionsDto maps permission keys to its flags.
 */
namespace PelroVik.Contracts;

/// <summary>
/// Every flag defaults to false, so any permission left out of construction is denied.
/// </summary>
public sealed record UserPermissionsDto(
    bool EditRollingStock = false,
    bool EditTrackPlans = false,
    bool EditSystemSettings = false,
    bool EditSetups = false,
    bool ActivateSetups = false)
{
    /// <summary>
    /// Matching is exact and case-sensitive: "setups.edit" returns EditSetups, but "Setups.Edit" or
    /// any unknown key returns false.
    /// </summary>
    public bool Allows(string permission)
    {
        return permission switch
        {
            "rolling-stock.edit" => EditRollingStock,
            "track-plans.edit" => EditTrackPlans,
            "system-settings.edit" => EditSystemSettings,
            "setups.edit" => EditSetups,
            "setups.activate" => ActivateSetups,
            _ => false
        };
    }
}

public sealed record UserDto(Guid Id, string Name, bool HasPassword, UserPermissionsDto Permissions);

public sealed record LoginUserDto(Guid Id, string Name, bool HasPassword);

public sealed record UserSessionDto(UserDto User);

public sealed record UserLoginRequest(Guid UserId, string? Password = null);

/// <summary>
/// PasswordAction defaults to "keep" and is not validated here.
/// </summary>
public sealed record UserRequest(
    string Name,
    UserPermissionsDto Permissions,
    string PasswordAction = "keep",
    string? Password = null);
