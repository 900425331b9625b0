/*
 * Forwards each active setup change to the monitored control broadcast hub as a DTO.
 */
using PelroVik.Application;
using PelroVik.Server.Monitoring;

namespace PelroVik.Server.Services;

public sealed class ActiveSetupNotifier(MonitoredControlBroadcast hub) : IActiveSetupNotifier
{
    public Task ChangedAsync(ActiveSetupSnapshot snapshot) => hub.ActiveSetupChanged(snapshot.ToDto());
}
