namespace PelroVik.Application;

/// <summary>Reachability and migration state of the database.</summary>
public record DatabaseReadiness(bool Reachable, bool MigrationsApplied)
{
    public bool Ready => Reachable && MigrationsApplied;
    /// <summary>
    /// An unreachable database reports offline whatever its migration state.
    /// </summary>
    public string Status => !Reachable ? "offline" : MigrationsApplied ? "online" : "notReady";
}
