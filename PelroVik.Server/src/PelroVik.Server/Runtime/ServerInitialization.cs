namespace PelroVik.Server.Runtime;

/// <summary>Set once the hosted services have started; readiness and the system status report it.</summary>
public sealed class ServerInitialization
{
    /// <summary>
    /// Held as an int so Volatile can read and write it; 1 after Complete, never reset.
    /// </summary>
    private int initialized;

    public bool IsInitialized => Volatile.Read(ref initialized) == 1;

    public void Complete() => Volatile.Write(ref initialized, 1);
}
