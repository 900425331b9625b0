namespace PelroVik.Adapter.Marklin;

/// <summary>Network transport selected for the Märklin station connection.</summary>
public enum MarklinTransportSelection
{
    /// <summary>Selects the transport automatically.</summary>
    Auto,
    /// <summary>CAN frames over UDP.</summary>
    Udp,
    /// <summary>CAN frames over TCP.</summary>
    Tcp,
    /// <summary>A transport name that is not recognised.</summary>
    Unknown
}
