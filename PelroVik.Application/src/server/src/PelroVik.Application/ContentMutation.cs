/*
 * A one-permit semaphore makes consistent reads and mutations on one instance run one at a time.
 * Revision rises by one after each mutation that finishes and affects runtime.
 */
namespace PelroVik.Application;

/// <summary>Serializes content mutations and counts those that affect the runtime.</summary>
public sealed class ContentMutation : IDisposable
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private long revision;

    /// <summary>
    /// Read atomically so callers outside the gate see a whole 64-bit value.
    /// </summary>
    public long Revision => Interlocked.Read(ref revision);

    public async Task<T> ReadConsistentAsync<T>(Func<Task<T>> read, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try { return await read(); } finally { gate.Release(); }
    }

    public async Task<T> RunAsync<T>(Func<Task<T>> mutation, CancellationToken ct, bool affectsRuntime = true)
    {
        // The gate is not reentrant, so calling either method from inside the delegate waits
        // forever.
        await gate.WaitAsync(ct);
        try
        {
            var result = await mutation();
            // Reached only when the mutation does not throw, so failures leave the revision
            // unchanged.
            if (affectsRuntime) Interlocked.Increment(ref revision);
            return result;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// This overload always counts as affecting runtime.
    /// </summary>
    public Task RunAsync(Func<Task> mutation, CancellationToken ct) => RunAsync<bool>(async () =>
    {
        await mutation();
        return true;
    }, ct);

    public void Dispose() => gate.Dispose();
}
