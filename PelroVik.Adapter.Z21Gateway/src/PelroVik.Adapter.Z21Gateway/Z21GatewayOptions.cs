namespace PelroVik.Adapter.Z21Gateway;

/// <summary>Where the virtual Z21 listens for Z21 LAN clients, and how many it keeps.</summary>
public sealed class Z21GatewayOptions
{
    /// <summary>
    /// Must parse as an IPv4 address, because the listening socket is created for IPv4 only.
    /// </summary>
    public string ListenAddress { get; set; } = "0.0.0.0";
    public int Port { get; set; } = 21105;
    /// <summary>Z21 clients must communicate at least once per minute.</summary>
    public int ClientTimeoutSeconds { get; set; } = 60;
    public int MaxClients { get; set; } = 32;
    /// <summary>A Z21 keeps at most 16 subscribed locomotive addresses per client.</summary>
    public int MaxSubscribedLocomotivesPerClient { get; set; } = 16;
    public uint SerialNumber { get; set; } = 210000;
}
