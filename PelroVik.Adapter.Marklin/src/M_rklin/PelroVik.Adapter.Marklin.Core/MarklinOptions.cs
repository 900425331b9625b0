using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using PelroVik.Protocol.MarklinCan;

namespace PelroVik.Adapter.Marklin;

/// <summary>
/// Validated runtime settings for one Märklin station session.
/// </summary>
public sealed class MarklinOptions
{
    /// <summary>Station host name or IP address. Mandatory; no autodetect in v1.</summary>
    public string Host { get; set; } = "";

    /// <summary>Network transport.</summary>
    public string Transport { get; set; } = "udp";
    /// <summary>Local listen port for UDP.</summary>
    public int ReceivePort { get; set; } = 15730;
    /// <summary>Station UDP destination port.</summary>
    public int SendPort { get; set; } = 15731;
    /// <summary>IPv4 UDP local bind address.</summary>
    public string LocalBindAddress { get; set; } = "0.0.0.0";
    /// <summary>UDP destination mode.</summary>
    public string DestinationMode { get; set; } = "unicast";
    /// <summary>CAN UID of this adapter.</summary>
    public uint CanUid { get; set; }
    /// <summary>Initial station-variant hint.</summary>
    public string StationVariantHint { get; set; } = "auto";
    /// <summary>Per-request response timeout.</summary>
    public int RequestTimeoutMs { get; set; } = 2500;
    /// <summary>Configuration stream timeout.</summary>
    public int ConfigStreamTimeoutMs { get; set; } = 10_000;
    /// <summary>Idempotent-discovery window.</summary>
    public int DiscoveryWindowMs { get; set; } = 400;
    /// <summary>Station ping interval.</summary>
    public int PingIntervalSeconds { get; set; } = 5;
    /// <summary>Last-answer age that signals degraded.</summary>
    public int DegradedAfterSeconds { get; set; } = 15;
    /// <summary>Last-answer age that signals offline.</summary>
    public int OfflineAfterSeconds { get; set; } = 30;
    /// <summary>Reconnection backoff minimum.</summary>
    public int ReconnectMinimumMs { get; set; } = 1000;
    /// <summary>Reconnection backoff cap.</summary>
    public int ReconnectMaximumMs { get; set; } = 30_000;
    /// <summary>Accessory pulse-coil on-time.</summary>
    public int AccessoryPulseMs { get; set; } = 200;
    /// <summary>Bounded protocol-monitor event retention.</summary>
    public int ProtocolMonitorCapacity { get; set; } = 1000;
    /// <summary>Optional recording path.</summary>
    public string? CapturePath { get; set; }

    /// <summary>Normalized transport enum.</summary>
    public MarklinTransportSelection TransportKind => Transport.Trim().ToLowerInvariant() switch
    {
        "auto" => MarklinTransportSelection.Auto,
        "udp" => MarklinTransportSelection.Udp,
        "tcp" => MarklinTransportSelection.Tcp,
        _ => MarklinTransportSelection.Unknown,
    };

    /// <summary>Normalized UDP destination mode.</summary>
    public MarklinCanNetworkMode NetworkMode =>
        DestinationMode.Trim().ToLowerInvariant() == "broadcast"
            ? MarklinCanNetworkMode.Broadcast
            : MarklinCanNetworkMode.Unicast;

    /// <summary>Normalized station variant.</summary>
    public MarklinStationVariant VariantHint => StationVariantHint.Trim().ToLowerInvariant() switch
    {
        "cs2" => MarklinStationVariant.Cs2,
        "cs3" => MarklinStationVariant.Cs3,
        "cs3plus" or "cs3+" => MarklinStationVariant.Cs3Plus,
        _ => MarklinStationVariant.Unknown,
    };

    /// <summary>Fail-closed configuration validation.</summary>
    public bool IsValid() =>
        !string.IsNullOrWhiteSpace(Host) && Host.Trim().Length <= 253 &&
        TransportKind is MarklinTransportSelection.Auto or MarklinTransportSelection.Udp &&
        ReceivePort is >= 0 and <= 65_535 && SendPort is >= 1 and <= 65_535 &&
        IPAddress.TryParse(LocalBindAddress, out var local) &&
        local.AddressFamily == AddressFamily.InterNetwork &&
        DestinationMode.Trim().ToLowerInvariant() is "unicast" or "broadcast" &&
        CanUid is not (0 or uint.MaxValue) &&
        StationVariantHint.Trim().ToLowerInvariant() is
        "auto" or "cs2" or "cs3" or "cs3plus" or "cs3+" &&
        RequestTimeoutMs is >= 100 and <= 120_000 &&
        ConfigStreamTimeoutMs is >= 500 and <= 300_000 &&
        DiscoveryWindowMs is >= 50 and <= 10_000 &&
        PingIntervalSeconds is >= 1 and <= 60 &&
        DegradedAfterSeconds > PingIntervalSeconds &&
        OfflineAfterSeconds > DegradedAfterSeconds &&
        OfflineAfterSeconds <= 600 &&
        ReconnectMinimumMs is >= 100 and <= 120_000 &&
        ReconnectMaximumMs >= ReconnectMinimumMs &&
        ReconnectMaximumMs <= 600_000 &&
        AccessoryPulseMs is >= 0 and <= 5_000 &&
        ProtocolMonitorCapacity is >= 1 and <= 1_000_000;

    /// <summary>Canonical Märklin transport options.</summary>
    public MarklinCanNetworkOptions NetworkOptions() =>
        new(
            Host.Trim(),
            SendPort,
            ReceivePort,
            LocalBindAddress,
            NetworkMode,
            65_536);

    /// <summary>
    /// Deriving a stable host-local UID from an adapter GUID. Uninitialized adapter
    /// settings fall back to a stable machine+role salt only to avoid reserved zero.
    /// </summary>
    public static uint UidFromAdapterId(Guid id)
    {
        // An empty GUID hashes the machine name plus a fixed role string instead. Different hosts
        // then get different UIDs, but every empty-ID adapter on one machine gets the same UID.
        // Renaming the machine changes it.
        var bytes = id == Guid.Empty
            ? Encoding.UTF8.GetBytes(Environment.MachineName + "|PelroVik.Marklin")
            : id.ToByteArray();
        // Hashing makes every byte of the input affect the 32-bit result, instead of truncating
        // the GUID to four of its sixteen bytes.
        var hash = SHA256.HashData(bytes);
        // Reading big-endian takes the first four digest bytes in order on any CPU, so bytes 12 34
        // 56 78 always give 0x12345678. The same GUID therefore yields the same UID on every
        // platform and across restarts.
        var value = BinaryPrimitives.ReadUInt32BigEndian(hash);
        // IsValid rejects a CanUid of 0 or uint.MaxValue, so both are remapped here. XOR with
        // 0xA5A55A5A turns 0 into 0xA5A55A5A and 0xFFFFFFFF into 0x5A5AA5A5. Neither result is
        // reserved, so the returned UID always passes the CanUid check. Every other value passes
        // through unchanged.
        return value is 0 or uint.MaxValue ? value ^ 0xA5A5_5A5A : value;
    }
}
