/*
 * Stores digital systems and the links around them: which systems a setup uses, and per-system
 * bindings for locomotives and accessories, each keyed by the item id plus the system id.
 */
using PelroVik.Domain;

namespace PelroVik.Application;

public interface IDigitalSystemRepository
{
    Task<IReadOnlyList<DigitalSystem>> ListAsync(CancellationToken ct);
    Task<DigitalSystem?> GetAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// The slug check ignores the record whose id is exceptId, so an item kept under its own slug
    /// does not count as a clash.
    /// </summary>
    Task<bool> SlugExistsAsync(string slug, Guid exceptId, CancellationToken ct);
    Task SaveAsync(DigitalSystem value, bool create, CancellationToken ct);
    Task DeleteAsync(Guid id, CancellationToken ct);
    Task<IReadOnlyList<SetupDigitalSystem>> ListSetupSystemsAsync(Guid setupId, CancellationToken ct);
    /// <summary>
    /// Replaces the setup's whole assignment list instead of adding to it.
    /// </summary>
    Task ReplaceSetupSystemsAsync(Guid setupId, IReadOnlyList<SetupDigitalSystem> assignments, CancellationToken ct);
    Task<LocomotiveDigitalBinding?> GetLocomotiveBindingAsync(Guid locomotiveId, Guid digitalSystemId, CancellationToken ct);
    Task SaveLocomotiveBindingAsync(LocomotiveDigitalBinding binding, CancellationToken ct);
    Task DeleteLocomotiveBindingAsync(Guid locomotiveId, Guid digitalSystemId, CancellationToken ct);
    Task<AccessoryDigitalBinding?> GetAccessoryBindingAsync(Guid accessoryId, Guid digitalSystemId, CancellationToken ct);
    Task SaveAccessoryBindingAsync(AccessoryDigitalBinding binding, CancellationToken ct);
    Task DeleteAccessoryBindingAsync(Guid accessoryId, Guid digitalSystemId, CancellationToken ct);
}
