/*
 * Holds the connection, timeout, reconnect, control, monitor and capture settings for the ECoS
 * adapter, with defaults for each except the host and control policy. The services read them
 * through options, and IsValid is the single range check over them.
 */
namespace PelroVik.Adapter.ECoS;

public sealed class ECoSOptions
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 15471;
    public int ConnectTimeoutMs { get; set; } = 5000;
    public int CommandTimeoutMs { get; set; } = 3000;
    public int ReconnectMinimumMs { get; set; } = 1000;
    public int ReconnectMaximumMs { get; set; } = 30000;
    public ECoSControlPolicy ControlPolicy { get; set; }
    public int ControlIdleReleaseMs { get; set; } = 1000;
    public int ProtocolMonitorCapacity { get; set; } = 1000;
    public string? CapturePath { get; set; }
    public int FunctionDiscoveryMaximum { get; set; } = 127;

    /// <summary>
    /// Host must be non-blank and at most 253 characters once trimmed, and the reconnect maximum
    /// may not be below the minimum, so the defaults of 1000 and 30000 pass. ControlPolicy must be
    /// a defined enum member. CapturePath is not checked here.
    /// </summary>
    public bool IsValid() => !string.IsNullOrWhiteSpace(Host) && Host.Trim().Length <= 253 && Port is >= 1 and <= 65535 && ConnectTimeoutMs is >= 100 and <= 120000 && CommandTimeoutMs is >= 100 and <= 120000 && ReconnectMinimumMs is >= 100 and <= 120000 && ReconnectMaximumMs >= ReconnectMinimumMs && ReconnectMaximumMs <= 600000 && ControlIdleReleaseMs is >= 100 and <= 60000 && Enum.IsDefined(ControlPolicy) && ProtocolMonitorCapacity is >= 1 and <= 1000000 && FunctionDiscoveryMaximum is >= 0 and <= 999;
}
