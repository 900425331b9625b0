/*
 * Holds the active setup as an immutable snapshot that readers get through volatile reads.
 * Restore, activate and deactivate run inside ContentMutation.RunAsync, write the persisted
 * reference first, then swap the snapshot and notify listeners. It also registers
 * adapter-discovered digital systems as an upsert keyed by adapter id.
 */
using Microsoft.Extensions.Logging;using PelroVik.Domain;
namespace PelroVik.Application;
public sealed class ActiveSetupService:IActiveSetupContext{
private ISetupRepository setups;private IActiveSetupRepository persistence;private ContentMutation mutations;private IActiveSetupNotifier notifier;private ILogger<ActiveSetupService> logger;private ActiveSetupSnapshot snapshot;private int initialized;
/// <summary>
/// RuntimeId is fixed for each service instance and Revision starts at 0 with no setup, so state is
/// inactive until RestoreAsync runs.
/// </summary>
public ActiveSetupService(ISetupRepository setups,IActiveSetupRepository persistence,ContentMutation mutations,IActiveSetupNotifier notifier,ILogger<ActiveSetupService> logger){this.setups=setups;this.persistence=persistence;this.mutations=mutations;this.notifier=notifier;this.logger=logger;snapshot=new ActiveSetupSnapshot(null,Guid.NewGuid(),0);}
public ActiveSetupSnapshot Snapshot=>Volatile.Read(ref snapshot);
public bool IsInitialized=>Volatile.Read(ref initialized)==1;
public Guid? SetupId=>Snapshot.Setup?.Setup.Id;
public Guid? RollingStockLibraryId=>Snapshot.Setup?.RollingStockLibrary.Id;
public Guid? TrackPlanId=>Snapshot.Setup?.TrackPlan?.Id;
/// <summary>
/// An unparsable or unknown persisted id is cleared so later starts don't retry it. The initialized
/// flag is set only after the snapshot is in place.
/// </summary>
public Task RestoreAsync(CancellationToken ct)=>mutations.RunAsync(async()=>{var saved=await persistence.ReadAsync(ct);ResolvedSetup? setup=null;if(saved!=null){if(Guid.TryParse(saved,out var id))setup=await setups.GetAsync(id,ct);if(setup==null){logger.LogError("Invalid persisted active setup; clearing the reference and restoring safe inactive state");await persistence.WriteAsync(null,ct);}}SetSnapshot(setup);Volatile.Write(ref initialized,1);logger.LogInformation("Active setup restored on startup: {SetupId}",setup?.Setup.Id);},ct);
/// <summary>
/// An unknown id throws before anything is written, and a failed persistence write leaves the
/// snapshot unchanged.
/// </summary>
public Task<ActiveSetupSnapshot> ActivateAsync(Guid setupId,CancellationToken ct)=>mutations.RunAsync(async()=>{var setup=await setups.GetAsync(setupId,ct)??throw ContentException.Missing();await persistence.WriteAsync(setupId,ct);SetSnapshot(setup);logger.LogInformation("Setup activated: {SetupId}",setupId);await NotifyAsync();return Snapshot;},ct,true);
public Task<ActiveSetupSnapshot> DeactivateAsync(CancellationToken ct)=>mutations.RunAsync(async()=>{await persistence.WriteAsync(null,ct);SetSnapshot(null);logger.LogInformation("Setup deactivated");await NotifyAsync();return Snapshot;},ct,true);
/// <summary>
/// Skips the update when nothing is active, when the update is for another setup, or when it equals
/// the current record, so no revision bump or notification happens without a change.
/// </summary>
internal async Task RefreshMetadataAsync(ResolvedSetup updated){var previous=Snapshot.Setup;if(previous==null||previous.Setup.Id!=updated.Setup.Id||updated==previous)return;SetSnapshot(updated);await NotifyAsync();}
/// <summary>
/// RuntimeId is kept and Revision goes up by one on each change, e.g. 3 becomes 4.
/// </summary>
private void SetSnapshot(ResolvedSetup? setup)=>Volatile.Write(ref snapshot,new ActiveSetupSnapshot(setup,snapshot.RuntimeId,snapshot.Revision+1));
/// <summary>
/// Failures are logged by exception type only and swallowed, because the new state is already
/// committed.
/// </summary>
private async Task NotifyAsync(){try{await notifier.ChangedAsync(Snapshot);}catch(Exception ex){logger.LogWarning("Active setup notification failed ({ErrorType}); state remains committed",ex.GetType().Name);}}
}

public sealed record DiscoveredDigitalSystem(Guid AdapterId,string Type,string Name,string? Host=null,int? Port=null,string? ControlPolicy=null,bool HasConnectionSettings=false);
public sealed class AdapterDigitalSystemRegistration{
private IDigitalSystemRepository repository;private ContentMutation mutations;private TimeProvider clock;
public AdapterDigitalSystemRegistration(IDigitalSystemRepository repository,ContentMutation mutations,TimeProvider clock){this.repository=repository;this.mutations=mutations;this.clock=clock;}
/// <summary>
/// SingleOrDefault throws if two stored systems share the adapter id. Names longer than 120
/// characters are cut to 120, or to 119 when char 119 is a high surrogate, so a surrogate pair is
/// never split.
/// </summary>
public Task<PelroVik.Domain.DigitalSystem> RegisterAsync(DiscoveredDigitalSystem adapter,CancellationToken ct)=>mutations.RunAsync(async()=>{var previous=(await repository.ListAsync(ct))
.SingleOrDefault(a=>a.AdapterId==adapter.AdapterId);var name=adapter.Name.Trim();if(name.Length>120)name=name[..(char.IsHighSurrogate(name[119])?119:120)];var metadata=previous==null?
await ContentMetadataResolver.ResolveAsync(name,null,"",slug=>repository.SlugExistsAsync(slug,Guid.Empty,ct)):previous.Metadata with {Name=name};
// Host, port and policy come from the adapter only when it reports connection settings. Otherwise
// the stored values are kept.
var now=clock.GetUtcNow();var value=new PelroVik.Domain.DigitalSystem(previous?.Id??Guid.CreateVersion7(),metadata,adapter.Type,adapter.AdapterId,previous?.Enabled??true,
previous?.CreatedAtUtc??now,previous?.UpdatedAtUtc??now,previous?.TurnoutCommandIntervalMs??100,
adapter.HasConnectionSettings?adapter.Host:previous?.ConnectionHost,adapter.HasConnectionSettings?adapter.Port:previous?.ConnectionPort,
adapter.HasConnectionSettings?adapter.ControlPolicy:previous?.ControlPolicy).Validate();if(value==previous)return previous;
value=value with {UpdatedAtUtc=now};await repository.SaveAsync(value,previous==null,ct);return value;},ct,true);
}

public sealed record BackupColumn(string Name,string Type);
public sealed record BackupTable(string Name,IReadOnlyList<BackupColumn> Columns,IReadOnlyList<string> Parents);
public sealed record BackupMigration(string Filename,string Checksum);
