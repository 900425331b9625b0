/*
 * Immutable record of a user's name, password hash and permission flags.
 */
namespace PelroVik.Domain;

/// <summary>
/// Omitted setup flags default to false, and Version defaults to 1.
/// </summary>
public sealed record WebUser(
    Guid Id,
    string Name,
    string PasswordHash,
    bool EditRollingStock,
    bool EditTrackPlans,
    bool EditSystemSettings,
    bool EditSetups = false,
    bool ActivateSetups = false,
    long Version = 1
);
