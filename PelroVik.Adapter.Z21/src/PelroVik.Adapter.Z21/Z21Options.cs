/*
 * Holds the connection, timing and feature settings for the adapter, checks that they are in range
 * and consistent with each other, and turns the feature switches into the set of broadcast flags
 * to request. IsValid and RequiredBroadcastFlags only read the current property values.
 */
using PelroVik.Protocol.Z21;

namespace PelroVik.Adapter.Z21;

public sealed class Z21Options
{
    /// <summary>
    /// Empty by default, so IsValid fails until a host is set.
    /// </summary>
    public string Host { get; set; } = "";
    public int Port { get; set; } = 21105;
    public int LocalPort { get; set; }
    public int RequestTimeoutMs { get; set; } = 2500;
    public int KeepAliveSeconds { get; set; } = 30;
    /// <summary>
    /// The keep-alive, degraded and offline timings must strictly increase; the defaults 30, 45 and
    /// 70 pass.
    /// </summary>
    public int DegradedAfterSeconds { get; set; } = 45;
    public int OfflineAfterSeconds { get; set; } = 70;
    public int ReconnectMinimumMs { get; set; } = 1000;
    public int ReconnectMaximumMs { get; set; } = 30000;
    public int AccessoryPulseMs { get; set; } = 100;
    public int ProtocolMonitorCapacity { get; set; } = 1000;

    public bool EnableCanFeedback { get; set; } = true;
    public bool EnableLocoNetGateway { get; set; }
    public bool EnableAllLocomotiveBroadcast { get; set; }
    public bool EnableAllRailComBroadcast { get; set; }

    public string? CapturePath { get; set; }

    /// <summary>
    /// All ranges are inclusive. A whitespace-only host fails, and its length is checked after
    /// trimming. For example, KeepAliveSeconds 50 with the default DegradedAfterSeconds 45 fails.
    /// </summary>
    public bool IsValid()
        => !string.IsNullOrWhiteSpace(Host) &&
           Host.Trim().Length <= 253 &&
           Port is >= 1 and <= 65535 &&
           LocalPort is >= 0 and <= 65535 &&
           RequestTimeoutMs is >= 100 and <= 120_000 &&
           KeepAliveSeconds is >= 1 and <= 55 &&
           DegradedAfterSeconds > KeepAliveSeconds &&
           OfflineAfterSeconds > DegradedAfterSeconds &&
           OfflineAfterSeconds <= 600 &&
           ReconnectMinimumMs is >= 100 and <= 120_000 &&
           ReconnectMaximumMs >= ReconnectMinimumMs &&
           ReconnectMaximumMs <= 600_000 &&
           AccessoryPulseMs is >= 0 and <= 5000 &&
           ProtocolMonitorCapacity is >= 1 and <= 1_000_000;

    public Z21BroadcastFlags RequiredBroadcastFlags()
    {
        // These three flags are always requested; the switches below can only add flags, never
        // remove them.
        var flags = Z21BroadcastFlags.RBus |
                    Z21BroadcastFlags.DrivingAndSwitching |
                    Z21BroadcastFlags.SystemState;

        if (EnableAllLocomotiveBroadcast)
        {
            flags |= Z21BroadcastFlags.AllLocomotiveChanges;
        }

        if (EnableAllRailComBroadcast)
        {
            flags |= Z21BroadcastFlags.AllRailComChanges;
        }

        if (EnableCanFeedback)
        {
            flags |= Z21BroadcastFlags.CanDetector;
        }

        // One switch adds two flags.
        if (EnableLocoNetGateway)
        {
            flags |= Z21BroadcastFlags.LocoNetGeneral |
                     Z21BroadcastFlags.LocoNetDetector;
        }

        return flags;
    }
}
