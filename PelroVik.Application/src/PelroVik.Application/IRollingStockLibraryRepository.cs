/*
 * Lists, fetches, saves and deletes rolling-stock libraries, returning overviews rather than bare
 * libraries, with a slug check that skips one id.
 */
using PelroVik.Domain;

namespace PelroVik.Application;

public interface IRollingStockLibraryRepository
{
    Task<IReadOnlyList<LibraryOverview>> ListAsync(CancellationToken ct);
    Task<LibraryOverview?> GetAsync(Guid id, CancellationToken ct);
    Task<bool> SlugExistsAsync(string slug, Guid exceptId, CancellationToken ct);
    Task SaveAsync(RollingStockLibrary library, bool create, CancellationToken ct);
    Task DeleteAsync(Guid id, CancellationToken ct);
}
