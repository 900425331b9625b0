/*
 * Persists the active setup id, which is read back as a string.
 */
namespace PelroVik.Application;

public interface IActiveSetupRepository
{
    Task<string?> ReadAsync(CancellationToken ct);
    Task WriteAsync(Guid? setupId, CancellationToken ct);
}
