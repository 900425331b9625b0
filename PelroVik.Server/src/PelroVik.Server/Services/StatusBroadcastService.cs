/*
 * Builds a system status snapshot from initialization state, database readiness, the adapter
 * registry and the active setup, and pushes it to monitoring clients from a background loop.
 * StatusBroadcastService marks initialization complete when it starts. On each pass it then checks
 * heartbeat timeouts, broadcasts the status and waits one status interval.
 */
using PelroVik.Application;
using PelroVik.Server.Monitoring;
using PelroVik.Server.Runtime;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace PelroVik.Server.Services;
public sealed class SystemStatusService(IDatabaseReadiness database, AdapterRuntimeRegistry registry, ServerInitialization initialization,IActiveSetupContext active)
{
    public async Task<PelroVik.Contracts.SystemStatus> GetAsync(CancellationToken cancellationToken)
    { var db=await database.CheckAsync(cancellationToken); var setup=active.Snapshot; return new(new(initialization.IsInitialized?"online":"starting",PelroVik.Contracts.FoundationVersions.Application),new(db.Status),registry.Snapshot(),setup.Setup==null?null:ContentMapping.ToDto(setup.Setup),setup.RuntimeId,setup.Revision); }
}

public sealed class StatusBroadcastService(AdapterRuntimeRegistry registry,SystemStatusService status,MonitoredControlBroadcast hub,IOptions<RuntimeOptions> options,TimeProvider timeProvider,ServerInitialization initialization,ILogger<StatusBroadcastService> logger):BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        initialization.Complete();
        using var timer=new PeriodicTimer(options.Value.StatusInterval,timeProvider);
        while(!stoppingToken.IsCancellationRequested)
        {
            try
            {
                registry.CheckTimeouts(options.Value.HeartbeatTimeout);
                await hub.SystemStatusChanged(await status.GetAsync(stoppingToken));
                // A status goes out before the first wait, so clients receive one as soon as the
                // loop starts.
                if(!await timer.WaitForNextTickAsync(stoppingToken))return;
            }
            catch(OperationCanceledException) when(stoppingToken.IsCancellationRequested){return;}
            catch(Exception ex){logger.LogWarning("System status broadcast failed ({ErrorType})",ex.GetType().Name);await Task.Delay(options.Value.StatusInterval,timeProvider,stoppingToken);}
        }
    }
}
