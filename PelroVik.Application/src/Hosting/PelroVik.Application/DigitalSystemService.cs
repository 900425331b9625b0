/*
 * Manages digital-system records, their assignment to setups, and locomotive and accessory
 * bindings to a system. Reads go straight to the repositories. Every write runs inside
 * mutations.RunAsync and loads what it depends on through GetAsync, which throws
 * ContentException.Missing when the id is unknown. It then builds a new record with timestamps
 * from the injected clock and saves it.
 */
using PelroVik.Domain;

namespace PelroVik.Application;

public sealed record ResolvedSetup(Setup Setup, ContentReference RollingStockLibrary, ContentReference? TrackPlan);

/// <summary>Application boundary for digital-system inventory and assignments.</summary>
public sealed class DigitalSystemService(IDigitalSystemRepository repository,ISetupRepository setups,ContentMutation mutations,TimeProvider clock)
{
    public Task<IReadOnlyList<DigitalSystem>> ListAsync(CancellationToken ct)=>repository.ListAsync(ct);
    public async Task<DigitalSystem> GetAsync(Guid id,CancellationToken ct)=>await repository.GetAsync(id,ct)??throw ContentException.Missing();
    /// <summary>
    /// A null id creates a system with a version-7 Guid. Otherwise the stored record is loaded so
    /// its CreatedAtUtc is kept. The slug check excludes the record's own id, or Guid.Empty when
    /// new, and the repository is told whether this is an insert.
    /// </summary>
    public Task<DigitalSystem> SaveAsync(Guid? id,ContentMetadata metadata,string type,Guid adapterId,bool enabled,CancellationToken ct,int turnoutCommandIntervalMs=100,string? connectionHost=null,int? connectionPort=null,string? controlPolicy=null)=>mutations.RunAsync(async()=>{DigitalSystem? previous=id is null?null:await GetAsync(id.Value,ct);metadata=await ContentMetadataResolver.ResolveAsync(metadata.Name,metadata.Slug,metadata.Description,slug=>repository.SlugExistsAsync(slug,id??Guid.Empty,ct));var value=new DigitalSystem(id??Guid.CreateVersion7(),metadata,type,adapterId,enabled,previous?.CreatedAtUtc??clock.GetUtcNow(),clock.GetUtcNow(),turnoutCommandIntervalMs,connectionHost,connectionPort,controlPolicy).Validate();await repository.SaveAsync(value,id is null,ct);return value;},ct,true);
    /// <summary>
    /// Validate runs on the copy, so an interval the domain rejects is never saved.
    /// </summary>
    public Task<DigitalSystem> SetTurnoutCommandIntervalAsync(Guid id,int milliseconds,CancellationToken ct)=>mutations.RunAsync(async()=>{var value=(await GetAsync(id,ct)with{TurnoutCommandIntervalMs=milliseconds,UpdatedAtUtc=clock.GetUtcNow()}).Validate();await repository.SaveAsync(value,false,ct);return value;},ct,true);
    public Task<DigitalSystem> SetEnabledAsync(Guid id,bool enabled,CancellationToken ct)=>mutations.RunAsync(async()=>{var value=await GetAsync(id,ct)with{Enabled=enabled,UpdatedAtUtc=clock.GetUtcNow()};await repository.SaveAsync(value,false,ct);return value;},ct,true);
    /// <summary>
    /// Loading first makes an unknown id throw Missing before any delete is attempted.
    /// </summary>
    public Task DeleteAsync(Guid id,CancellationToken ct)=>mutations.RunAsync(async()=>{await GetAsync(id,ct);await repository.DeleteAsync(id,ct);},ct);
    /// <summary>
    /// An unknown setup throws Missing instead of returning an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SetupDigitalSystem>> ListSetupAsync(Guid setupId,CancellationToken ct)=>await setups.GetAsync(setupId,ct) is null?throw ContentException.Missing():await repository.ListSetupSystemsAsync(setupId,ct);

    public Task<IReadOnlyList<SetupDigitalSystem>> ReplaceSetupAsync(Guid setupId,IReadOnlyList<(Guid DigitalSystemId,DigitalSystemRole Roles,int Index)> values,CancellationToken ct)=>mutations.RunAsync<IReadOnlyList<SetupDigitalSystem>>(async()=>
    {
        if(await setups.GetAsync(setupId,ct) is null)throw ContentException.Missing();
        // Rejects a null list, more than 32 entries, or the same system listed twice.
        if(values is null||values.Count>32||values.Select(v=>v.DigitalSystemId).Distinct().Count()!=values.Count)throw new ContentValidationException("Digital-system assignments must be unique.");
        // Indices must be 1 or higher and distinct. For example, 1 and 1 fail with status 400 and
        // duplicate_system_index.
        if(values.Any(v=>v.Index<1)||values.Select(v=>v.Index).Distinct().Count()!=values.Count)throw new ContentException(400,"duplicate_system_index","System indices must be positive and unique within a setup.");
        // Each entry needs a non-empty id and a non-zero role that fits in the low four bits. A
        // value of 16 shifts right by 4 to 1 and is rejected. Every defined non-zero role except
        // Feedback may be held by at most one entry.
        if(values.Any(v=>v.DigitalSystemId==Guid.Empty||v.Roles==default||((DigitalSystemRole)((int)v.Roles>>4))!=default)||(Enum.GetValues<DigitalSystemRole>().Where(role=>role!=default&&role!=DigitalSystemRole.Feedback).Any(role=>values.Count(v=>v.Roles.HasFlag(role))>1)))throw new ContentValidationException("Each control role can be assigned to at most one digital system; feedback can use several systems.");
        List<SetupDigitalSystem>? result=new();
        // Any missing system throws here, so nothing is replaced unless all of them exist.
        foreach(var assignment in values){var system=await GetAsync(assignment.DigitalSystemId,ct);result.Add(new SetupDigitalSystem(setupId,system,assignment.Roles,assignment.Index).Validate());}
        // The validated list replaces the setup's whole assignment set in one call.
        await repository.ReplaceSetupSystemsAsync(setupId,result,ct);
        return result;
    },ct,true);

    /// <summary>
    /// The ids from the arguments overwrite any ids in the incoming binding, and the system must
    /// exist first.
    /// </summary>
    public Task<LocomotiveDigitalBinding> SaveLocomotiveBindingAsync(Guid locomotiveId,Guid systemId,LocomotiveDigitalBinding value,CancellationToken ct)=>mutations.RunAsync(async()=>{await GetAsync(systemId,ct);value=(value with{LocomotiveId=locomotiveId,DigitalSystemId=systemId}).Validate();await repository.SaveLocomotiveBindingAsync(value,ct);return value;},ct,true);
    public Task<AccessoryDigitalBinding> SaveAccessoryBindingAsync(Guid accessoryId,Guid systemId,AccessoryDigitalBinding value,CancellationToken ct)=>mutations.RunAsync(async()=>{await GetAsync(systemId,ct);value=(value with{AccessoryId=accessoryId,DigitalSystemId=systemId}).Validate();await repository.SaveAccessoryBindingAsync(value,ct);return value;},ct,true);
}
