/*
 * Checks asynchronously whether the database is ready and returns a readiness result.
 */
namespace PelroVik.Application;

public interface IDatabaseReadiness
{
    Task<DatabaseReadiness> CheckAsync(CancellationToken cancellationToken);
}
