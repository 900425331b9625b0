/*
 * Runs accessory switching routes in the background and keeps an in-memory history of their
 * executions. Execute checks a request against the runtime registry's snapshot, then either
 * switches off an active toggleable route or starts a worker that applies its commands one by one.
 * Each change replaces the execution's record under one lock, with a higher version, and posts it
 * to Notifications. On host shutdown the stored stopping token ends the workers' waits, and
 * ExecuteAsync waits for the workers.
 */
using Microsoft.Extensions.Logging;
using PelroVik.Application;
using PelroVik.Contracts;

namespace PelroVik.Server.Runtime;

public sealed class AccessoryRouteRuntimeService(
    AccessoryRuntimeRegistry runtime,
    IActiveSetupContext active,
    TimeProvider clock,
    Microsoft.Extensions.Options.IOptions<AccessoryRuntimeOptions> options,
    Microsoft.Extensions.Logging.ILogger<AccessoryRouteRuntimeService> logger) : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly object gate = new();
    /// <summary>
    /// Keyed by execution ID, which is the request's CommandId, so a repeated command can return
    /// its earlier execution.
    /// </summary>
    private readonly Dictionary<Guid, AccessoryRouteExecution> executions = [];
    /// <summary>
    /// One task per running execution; their count caps concurrent routes at 32.
    /// </summary>
    private readonly Dictionary<Guid, Task> workers = [];
    /// <summary>
    /// Set by ExecuteAsync; workers pass it to their waits and delays.
    /// </summary>
    private CancellationToken stopping;
    /// <summary>
    /// One counter for all executions, raised under gate on every change so readers can order
    /// updates.
    /// </summary>
    private long version;
    /// <summary>
    /// Unbounded, so TryWrite succeeds unless the writer is completed.
    /// </summary>
    public System.Threading.Channels.Channel<AccessoryRouteExecution> Notifications { get; } = System.Threading.Channels.Channel.CreateUnbounded<AccessoryRouteExecution>(new(){SingleReader=true});
    /// <summary>
    /// Only the active track plan's executions, newest first.
    /// </summary>
    public IReadOnlyList<AccessoryRouteExecution> Snapshot() { lock(gate) return executions.Values.Where(e=>e.TrackPlanId==active.TrackPlanId).OrderByDescending(e=>e.StartedUtc).ToArray(); }
    public AccessoryRouteExecution Execute(AccessoryRouteExecutionRequest request)
    {
        lock (gate) {
            if (request.CommandId==Guid.Empty) throw new ContentException(400,"invalid_command","CommandId must be a UUID.");
            // A reused CommandId with the same route and context returns the stored execution; a
            // mismatch is a 409.
            var snapshot=runtime.ForRoute(request.ContextId,false); if(executions.TryGetValue(request.CommandId,out var existing)){if(existing.RouteId!=request.RouteId||existing.ContextId!=snapshot.ContextId) throw new ContentException(409,"command_conflict","Execution ID is already in use."); return existing;}
            var route=snapshot.Routes.FirstOrDefault(r=>r.Id==request.RouteId)??throw ContentException.Missing();
            if(executions.Values.Any(e=>e.RouteId==route.Id&&e.Status=="running")) throw new ContentException(409,"route_running","This switching group is already running or the executor is busy.");
            if(route.Toggleable){
                var state=snapshot.RouteStates?.FirstOrDefault(s=>s.RouteId==route.Id);
                // An existing route state means the route is on, so it is switched off instead;
                // the record has no steps and starts and finishes at once.
                if(state!=null){
                    runtime.DisableRoute(state.ExecutionId,snapshot.ContextId);
                    var disabled=new AccessoryRouteExecution(request.CommandId,route.Id,route.Name,route.TrackPlanId,snapshot.RuntimeId,snapshot.ContextId,++version,"disabled",[],clock.GetUtcNow(),clock.GetUtcNow());
                    executions[request.CommandId]=disabled;Notifications.Writer.TryWrite(disabled);Prune();return disabled;
                }
            }
            // Placed after the switch-off branch, so switching off still works with 32 busy
            // workers.
            if(workers.Count>=32)throw new ContentException(409,"route_running","The executor is busy.");
            // Rejects empty routes, toggleable routes sending one accessory to two states, and
            // commands whose accessory is absent or doesn't allow the target state.
            if(route.Commands.Count==0||(route.Toggleable&&route.Commands.GroupBy(c=>c.AccessoryId).Any(g=>g.Select(c=>c.TargetState).Distinct().Count()>1))||route.Commands.Any(c=>!snapshot.Accessories.Any(a=>a.Data.Id==c.AccessoryId&&a.Data.AllowedStates.Contains(c.TargetState))))
                throw new ContentException(409,"route_unavailable","A switching group accessory is inactive, missing or incompatible.");
            // Steps run by ascending Sequence; First can't fail because the check above found
            // every accessory.
            var steps=route.Commands.OrderBy(c=>c.Sequence).Select(c=>new AccessoryRouteStepResult(Guid.NewGuid(),c.AccessoryId,snapshot.Accessories.First(a=>a.Data.Id==c.AccessoryId).Data.Data.Name,c.TargetState,c.Sequence,"waiting",null)).ToArray();
            var execution=new AccessoryRouteExecution(request.CommandId,route.Id,route.Name,route.TrackPlanId,snapshot.RuntimeId,snapshot.ContextId,++version,"running",steps,clock.GetUtcNow(),null);
            runtime.BeginRoute(route,execution.ExecutionId,snapshot.ContextId);executions[execution.ExecutionId]=execution;Notifications.Writer.TryWrite(execution);Prune();
            // Added while gate is held, so the worker's finally block, which also locks gate,
            // can't remove it first.
            workers[execution.ExecutionId]=Task.Run(()=>RunAsync(execution));logger.LogInformation("Accessory route execution {ExecutionId}: {RouteId}, {Count} commands",execution.ExecutionId,route.Id,steps.Length);return execution;
        }
    }
    private async Task RunAsync(AccessoryRouteExecution initial)
    {
        // Stops with context_changed on shutdown, a track plan change or a new registry context. A
        // ContentException fails only its step; cancellation fails it and skips the rest. The
        // delay falls only between steps.
        try {for(var i=0;i<initial.Steps.Count;i++){if(stopping.IsCancellationRequested||active.TrackPlanId!=initial.TrackPlanId||runtime.Snapshot().ContextId!=initial.ContextId){SkipRemaining(initial.ExecutionId,i,"context_changed");break;}var step=initial.Steps[i];ChangeStep(initial.ExecutionId,i,"running",null);try{var ticket=runtime.ApplyRoute(new(step.CommandId,step.AccessoryId,step.TargetState,initial.ContextId,clock.GetUtcNow()),initial.ExecutionId);var outcome=await ticket.Completion.WaitAsync(stopping);ChangeStep(initial.ExecutionId,i,outcome.Success?"completed":"failed",outcome.Error);}catch(ContentException ex){ChangeStep(initial.ExecutionId,i,"failed",ex.Code);}catch(OperationCanceledException){ChangeStep(initial.ExecutionId,i,"failed","cancelled");SkipRemaining(initial.ExecutionId,i+1,"cancelled");break;}if(i+1<initial.Steps.Count&&options.Value.RouteInterCommandDelayMs>0)await Task.Delay(TimeSpan.FromMilliseconds(options.Value.RouteInterCommandDelayMs),clock,stopping);}}
        catch(OperationCanceledException){SkipRemaining(initial.ExecutionId,0,"cancelled");}
        catch(Exception ex){logger.LogWarning("Accessory route executor failed ({ErrorType})",ex.GetType().Name);SkipRemaining(initial.ExecutionId,0,"execution_failed");}
        finally{lock(gate){var e=executions[initial.ExecutionId];var success=e.Steps.Count(s=>s.Status=="completed");var final=success==e.Steps.Count?"completed":success>0?"completed-with-errors":"failed";e=e with{Status=final,Version=++version,FinishedUtc=clock.GetUtcNow()};runtime.FinishRoute(initial.ExecutionId,final=="completed");executions[e.ExecutionId]=e;workers.Remove(e.ExecutionId);Notifications.Writer.TryWrite(e);logger.LogInformation("Accessory route {ExecutionId} finished: {Status}",e.ExecutionId,final);}}
    }
    /// <summary>
    /// Keeps running executions, those tied to an active route state, and the 100 newest others.
    /// </summary>
    private void Prune(){var activeIds=runtime.Snapshot().RouteStates?.Select(s=>s.ExecutionId).ToHashSet()??[];foreach(var old in executions.Values.Where(e=>e.Status!="running"&&!activeIds.Contains(e.ExecutionId)).OrderByDescending(e=>e.StartedUtc).Skip(100).ToArray())executions.Remove(old.ExecutionId);}
    private void ChangeStep(Guid id,int index,string status,string? error){lock(gate){var e=executions[id];var steps=e.Steps.ToArray();steps[index]=steps[index] with{Status=status,Error=error};executions[id]=e with{Steps=steps,Version=++version};Notifications.Writer.TryWrite(executions[id]);}}
    private void SkipRemaining(Guid id,int index,string error){lock(gate){var e=executions[id];executions[id]=e with{Steps=e.Steps.Select((s,i)=>i>=index&&s.Status is "waiting"or"running"?s with{Status="skipped",Error=error}:s).ToArray(),Version=++version};Notifications.Writer.TryWrite(executions[id]);}}
    /// <summary>
    /// After shutdown, waits for the workers present at that moment.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken){stopping=stoppingToken;try{await Task.Delay(Timeout.Infinite,stoppingToken);}catch(OperationCanceledException)when(stoppingToken.IsCancellationRequested){}Task[] rem;lock(gate)rem=workers.Values.ToArray();await Task.WhenAll(rem);}
}
