namespace PelroVik.Adapter.ECoS;

/// <summary>Kinds of observed-state changes inside the ECoS session cache.</summary>
public enum ECoSSessionEventKind
{
    /// <summary>Power state changed.</summary>
    System,
    /// <summary>A locomotive's observed state changed.</summary>
    Locomotive,
    /// <summary>An accessory's observed state changed.</summary>
    Accessory,
    /// <summary>A feedback module reported a new occupancy/state bitmap.</summary>
    Feedback,
}
