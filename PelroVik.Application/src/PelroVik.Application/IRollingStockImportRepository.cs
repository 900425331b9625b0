/*
 * Lists rolling-stock import targets in a library, optionally narrowed by digital system or
 * transfer definition, and applies an import job.
 */
using PelroVik.Domain;

namespace PelroVik.Application;

public interface IRollingStockImportRepository
{
    Task<IReadOnlyList<RollingStockImportTarget>> ListTargetsAsync(Guid libraryId, Guid? digitalSystemId, Guid? transferDefinitionId, CancellationToken cancellationToken);
    Task<RollingStockImportApplyResult> ApplyAsync(RollingStockImportJob job, CancellationToken cancellationToken);
}
