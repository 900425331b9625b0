/*
 * Routes request/response operations to connected adapters and matches each result to its waiting
 * caller. Attach records one send callback per adapter id. ExecuteAsync adds a pending entry keyed
 * by a new operation id, sends the request and waits with a timeout. Observe completes the entry
 * when the reporting session matches. Detach removes the session's transport and fails its pending
 * operations. One lock guards both dictionaries, and tasks are completed outside it.
 */
using PelroVik.Application;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Domain;

namespace PelroVik.Server.Runtime;

/// <summary>
/// Records compare by value, so session checks below match when both the adapter and session ids
/// are equal.
/// </summary>
public sealed record AdapterSession(Guid AdapterId,Guid SessionId);
public sealed record RegistrationResult(AdapterSession? Session,string? Rejection);
public sealed record RegisteredDigitalSystem(AdapterSession Session,DiscoveredDigitalSystem System);
public sealed class AdapterOperationRegistry
{
    /// <summary>
    /// Supplies the time source for operation timeouts in ExecuteAsync.
    /// </summary>
    private TimeProvider clock;
    private readonly object gate=new();
    private readonly Dictionary<Guid,Transport> transports=new();
    private readonly Dictionary<Guid,Pending> pending=new();
    public AdapterOperationRegistry(TimeProvider clock){this.clock=clock;}

    public void Attach(AdapterSession session,Action<AdapterOperationRequest> send)
    {
        // A reconnect under the same adapter id replaces the previous transport.
        lock(gate)transports[session.AdapterId]=new Transport(session,send);
    }
    public void Detach(AdapterSession session)
    {
        List<TaskCompletionSource<AdapterOperationResult>> cancelled;
        lock(gate){
            // The transport is removed only if it still belongs to this session, so a late detach
            // from an old session leaves a newer connection in place.
            if(transports.GetValueOrDefault(session.AdapterId)?.Session==session)transports.Remove(session.AdapterId);
            cancelled=pending.Where(pair=>pair.Value.Session==session).Select(pair=>pair.Value.Completion).ToList();
            foreach(var id in pending.Where(pair=>pair.Value.Session==session).Select(pair=>pair.Key).ToArray())pending.Remove(id);
        }
        // Waiting callers are failed after the lock is released. The waiter's own finally block
        // then finds its entry already gone.
        foreach(var task in cancelled)task.TrySetException(new ContentException(409,"adapter_disconnected","The adapter disconnected during the operation."));
    }
    public async Task<AdapterOperationResult> ExecuteAsync(Guid adapterId,AdapterOperationKind kind,string host,int port,TimeSpan timeout,CancellationToken cancellationToken)
    {
        // 253 is the longest allowed DNS name, and 1–65535 is the valid TCP port range.
        if(adapterId==Guid.Empty||string.IsNullOrWhiteSpace(host)||host.Length>253||port<1||port>65535)throw new ContentValidationException("A valid adapter, host and TCP port are required.");
        var operationId=Guid.CreateVersion7();
        // Asynchronous continuations keep the awaiting caller from running inline on the thread
        // that calls Observe or Detach.
        var completion=new TaskCompletionSource<AdapterOperationResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        Transport transport;
        lock(gate){
            transport=transports.GetValueOrDefault(adapterId)??throw new ContentException(409,"adapter_unavailable","The configured adapter is not connected.");
            pending.Add(operationId,new Pending(transport.Session,completion));
        }
        try{
            transport.Send(new AdapterOperationRequest{OperationId=operationId.ToString(),Kind=kind,TargetHost=host.Trim(),TargetPort=port});
            // The timeout becomes a 504 error. Cancellation propagates unchanged, and the finally
            // block removes the pending entry in every case.
            return await completion.Task.WaitAsync(timeout,clock,cancellationToken);
        }catch(TimeoutException){throw new ContentException(504,"adapter_timeout","The adapter operation timed out.");}
        finally{lock(gate)pending.Remove(operationId);}
    }

    /// <summary>
    /// Returns false only for an unparsable id or an id pending under another session. Unknown ids,
    /// such as ones that already timed out, are ignored and still return true.
    /// </summary>
    public bool Observe(AdapterSession session,AdapterOperationResult result)
    {
        if(!Guid.TryParse(result.OperationId,out var operationId))return false;
        TaskCompletionSource<AdapterOperationResult>? completion=null;
        var accepted=true;
        lock(gate)
        {
            if(pending.GetValueOrDefault(operationId) is {} active&&active.Session==session)completion=active.Completion;
            else if(pending.ContainsKey(operationId))accepted=false;
        }
        if(!accepted)return false;
        completion?.TrySetResult(result);
        return true;
    }
    private sealed record Transport(AdapterSession Session,Action<AdapterOperationRequest> Send);
    private sealed record Pending(AdapterSession Session,TaskCompletionSource<AdapterOperationResult> Completion);
}
