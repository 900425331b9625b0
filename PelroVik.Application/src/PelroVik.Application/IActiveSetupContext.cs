/*
 * Exposes the currently selected setup as a snapshot with its ids, plus a notifier that receives
 * each new snapshot.
 */
using PelroVik.Domain;

namespace PelroVik.Application;

public interface IActiveSetupContext
{
    ActiveSetupSnapshot Snapshot { get; }
    bool IsInitialized { get; }
    Guid? SetupId { get; }
    Guid? RollingStockLibraryId { get; }
    Guid? TrackPlanId { get; }
}

public interface IActiveSetupNotifier
{
    Task ChangedAsync(ActiveSetupSnapshot snapshot);
}
