namespace PelroVik.Protocol.ECoS;

/// <summary>Timeout options for the shared ECoS transport boundary.</summary>
public sealed record ECoSDispatcherOptions(TimeSpan CommandTimeout)
{
    /// <summary>
    /// Each command gets three seconds by default.
    /// </summary>
    public static ECoSDispatcherOptions Default { get; } = new(TimeSpan.FromSeconds(3));
}
