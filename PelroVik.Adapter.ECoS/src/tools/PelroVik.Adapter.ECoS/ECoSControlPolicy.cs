namespace PelroVik.Adapter.ECoS;

/// <summary>How the adapter claims and releases control of ECoS objects.</summary>
public enum ECoSControlPolicy
{
    /// <summary>Claims without force and releases after idle time.</summary>
    CooperativeTransient = 0,

    /// <summary>Claims without force and keeps the claim.</summary>
    Persistent = 1,

    /// <summary>Claims with force and releases after idle time.</summary>
    ForceTransient = 2,

    /// <summary>Claims with force and keeps the claim.</summary>
    ForcePersistent = 3,
}
