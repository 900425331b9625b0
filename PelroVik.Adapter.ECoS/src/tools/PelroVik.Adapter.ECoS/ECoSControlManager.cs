/*
 * Keeps control claims on ECoS objects from overlapping. Each object id gets a Lease whose
 * one-slot semaphore lets only one action or release for that object run at a time, while a shared
 * lock guards the dictionary and the lease fields. ExecuteAsync claims control when the lease
 * isn't held, runs the action, and under transient policies schedules a delayed release. A later
 * call on the same object cancels that pending release and reuses the claim, and generation
 * numbers let a superseded release detect that it is stale. DisposeAsync cancels pending releases
 * and releases every claim still held.
 */
using PelroVik.Protocol.ECoS;

namespace PelroVik.Adapter.ECoS;

/// <summary>Raised when ECoS reports that a conflicting control claim still exists.</summary>
public sealed class ECoSControlConflictException(ushort objectId, Exception inner)
    : Exception($"ECoS control conflict for object {objectId}.", inner)
{
    /// <summary>Gets the object whose control claim conflicted.</summary>
    public ushort ObjectId { get; } = objectId;
}

/// <summary>Serializes per-object ECoS control-claim lifecycles.</summary>
public sealed class ECoSControlManager : IAsyncDisposable
{
    private readonly ECoSProtocolClient client;
    private readonly ECoSControlPolicy policy;
    private readonly TimeSpan idleRelease;
    private readonly ECoSDiagnostics diagnostics;
    private readonly TimeProvider clock;
    /// <summary>
    /// Guards the dictionary and each lease's Held, Generation and Release fields; the per-lease
    /// semaphores serialize the awaited work.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Leases are created on first use and never removed, so an object id maps to the same Lease
    /// for the manager's lifetime.
    /// </summary>
    private readonly Dictionary<ushort, Lease> leases = [];

    /// <summary>Creates a control manager.</summary>
    public ECoSControlManager(
        ECoSProtocolClient client,
        ECoSControlPolicy policy,
        TimeSpan idleRelease,
        ECoSDiagnostics diagnostics,
        TimeProvider clock)
    {
        this.client = client;
        this.policy = policy;
        this.idleRelease = idleRelease;
        this.diagnostics = diagnostics;
        this.clock = clock;
    }

    /// <summary>Gets the currently controlled objects.</summary>
    public IReadOnlyList<ushort> ControlledObjects
    {
        get
        {
            // The sorted array is copied under the lock, so callers get a snapshot that later
            // claims or releases don't change.
            lock (gate) return leases.Where(pair => pair.Value.Held).Select(pair => pair.Key).Order().ToArray();
        }
    }

    /// <summary>Executes an action on an object without overlapping other control attempts.</summary>
    public async Task ExecuteAsync(
        ushort objectId,
        Func<CancellationToken, Task> action,
        CancellationToken cancellationToken)
    {
        Lease lease = LeaseFor(objectId);
        // Waits until any other action or delayed release on the same object has finished.
        await lease.Serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            bool claim;
            lock (gate)
            {
                // The pending idle release is cancelled first, so a claim that is already held is
                // kept and reused rather than dropped while the action runs.
                claim = !lease.Held;
                lease.Release?.Cancel();
                lease.Release?.Dispose();
                lease.Release = null;
            }
            if (claim)
            {
                try
                {
                    // Force is requested only under ForceTransient and ForcePersistent.
                    await client.RequestControlAsync(
                        objectId,
                        policy is ECoSControlPolicy.ForceTransient or ECoSControlPolicy.ForcePersistent,
                        cancellationToken).ConfigureAwait(false);
                    // Held becomes true only after the request succeeds; if it throws, the next
                    // call on this object tries to claim again.
                    lock (gate) lease.Held = true;
                }
                catch (ECoSCommandException exception) when (exception.Reply.Error.Code == 25)
                {
                    // Only reply error code 25 becomes ECoSControlConflictException. Other command
                    // errors propagate unchanged, and in every case the outer finally releases the
                    // semaphore.
                    diagnostics.Conflict();
                    throw new ECoSControlConflictException(objectId, exception);
                }
            }

            try
            {
                await action(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Because this runs in finally, a release is scheduled even when the action
                // throws. Persistent and ForcePersistent keep the claim until DisposeAsync.
                if (policy is ECoSControlPolicy.CooperativeTransient or ECoSControlPolicy.ForceTransient)
                {
                    ScheduleRelease(objectId, lease);
                }
            }
        }
        finally { lease.Serial.Release(); }
    }

    private Lease LeaseFor(ushort id)
    {
        lock (gate)
        {
            if (!leases.TryGetValue(id, out Lease? lease)) leases.Add(id, lease = new Lease());
            return lease;
        }
    }

    private void ScheduleRelease(ushort id, Lease lease)
    {
        CancellationTokenSource release;
        long generation;
        lock (gate)
        {
            // Raising the generation marks any earlier scheduled release as stale. For example, if
            // a release was scheduled with generation 3 and another action then schedules
            // generation 4, the generation-3 task finds a mismatch and returns without releasing.
            generation = ++lease.Generation;
            release = lease.Release = new CancellationTokenSource();
        }
        // The task is not awaited; its expected failures are caught inside ReleaseLaterAsync.
        _ = ReleaseLaterAsync(id, lease, generation, release);
    }

    private async Task ReleaseLaterAsync(
        ushort id,
        Lease lease,
        long generation,
        CancellationTokenSource cancellation)
    {
        try
        {
            // The delay runs on the injected TimeProvider, so a test clock can drive the idle
            // timeout.
            await Task.Delay(idleRelease, clock, cancellation.Token).ConfigureAwait(false);
            // Taking the semaphore keeps the release from running in the middle of an action on
            // the same object.
            await lease.Serial.WaitAsync(cancellation.Token).ConfigureAwait(false);
            try
            {
                lock (gate)
                {
                    // Nothing is sent when a newer schedule has superseded this one or the claim
                    // is already gone.
                    if (lease.Generation != generation || !lease.Held) return;
                }
                await client.ReleaseControlAsync(id, cancellation.Token).ConfigureAwait(false);
                lock (gate)
                {
                    // Held is cleared only if no newer schedule happened while the release command
                    // was in flight.
                    if (lease.Generation == generation) lease.Held = false;
                }
            }
            finally { lease.Serial.Release(); }
        }
        catch (Exception exception) when (
            exception is OperationCanceledException or ECoSCommandException or IOException)
        {
            // A retained-control failure is surfaced by later writes; idle cancellation is normal.
        }
    }

    /// <summary>Releases transient claims during adapter shutdown.</summary>
    public async ValueTask DisposeAsync()
    {
        ushort[] held;
        lock (gate)
        {
            // Pending idle releases are cancelled so they do not race with the shutdown releases
            // below.
            foreach (Lease lease in leases.Values)
            {
                lease.Release?.Cancel();
                lease.Release?.Dispose();
                lease.Release = null;
            }
            held = leases.Where(pair => pair.Value.Held).Select(pair => pair.Key).ToArray();
        }
        foreach (ushort id in held)
        {
            // This returns the existing lease, because leases are never removed.
            Lease lease = LeaseFor(id);
            // No cancellation token is passed, so shutdown waits for any in-flight action on this
            // object to finish before releasing.
            await lease.Serial.WaitAsync().ConfigureAwait(false);
            try { await client.ReleaseControlAsync(id, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception exception) when (exception is ECoSCommandException or IOException or InvalidOperationException)
            {
                // Shutdown must remain bounded even if release is rejected or the link has already closed.
            }
            finally { lease.Serial.Release(); }
        }
    }

    private sealed class Lease
    {
        /// <summary>
        /// Allows one holder at a time; it is shared by ExecuteAsync, the delayed release and
        /// DisposeAsync.
        /// </summary>
        public SemaphoreSlim Serial { get; } = new(1, 1);
        /// <summary>
        /// True while the adapter believes it holds control of the object.
        /// </summary>
        public bool Held;
        /// <summary>
        /// Counts scheduled releases; only a release whose number still matches may clear Held.
        /// </summary>
        public long Generation;
        /// <summary>
        /// Cancels the pending idle release; null when none is scheduled.
        /// </summary>
        public CancellationTokenSource? Release;
    }
}
