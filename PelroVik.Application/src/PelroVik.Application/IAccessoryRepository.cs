/*
 * Declares storage operations for accessories and accessory routes: lists by track plan, and get,
 * save and delete by id.
 */
using PelroVik.Domain;

namespace PelroVik.Application;

public interface IAccessoryRepository
{
    Task<IReadOnlyList<Accessory>> ListAsync(Guid trackPlanId, CancellationToken ct);
    Task<Accessory?> GetAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// The create flag tells the store whether the value is a new record or an update of an
    /// existing one.
    /// </summary>
    Task SaveAsync(Accessory value, bool create, CancellationToken ct);
    Task DeleteAsync(Guid id, CancellationToken ct);
    Task<IReadOnlyList<AccessoryRoute>> ListRoutesAsync(Guid trackPlanId, CancellationToken ct);
    Task<AccessoryRoute?> GetRouteAsync(Guid id, CancellationToken ct);
    Task SaveRouteAsync(AccessoryRoute value, bool create, CancellationToken ct);
    Task DeleteRouteAsync(Guid id, CancellationToken ct);
}
