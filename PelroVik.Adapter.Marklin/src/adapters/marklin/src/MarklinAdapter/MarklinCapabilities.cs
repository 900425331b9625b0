/*
 * Turns a Märklin station session into an adapter capability report and announces changes to it.
 * Update maps a missing session to the all-false Offline report and otherwise derives flags with
 * Detect. The stored report is replaced only when the new one differs, and Changed then receives
 * the new value. Current and Update share one lock, so readers never see a partly replaced value.
 */
using PelroVik.Adapter.Core;
using PelroVik.Contracts;
using PelroVik.Protocol.MarklinCan;

namespace PelroVik.Adapter.Marklin;

/// <summary>Capability report for the Märklin adapter. Conservative rule: a capability is
/// advertised only while a station session is present.</summary>
public sealed class MarklinCapabilities : IAdapterCapabilitiesProvider
{
    private readonly object gate = new();
    private AdapterCapabilities current = Offline;
    public static AdapterCapabilities Offline { get; } = new(
        LocomotiveControl: false, AccessoryControl: false, Feedback: false, TrackPower: false,
        ControlProtocolVersion: 1u, AccessoryProtocolVersion: 1u, SystemProtocolVersion: 1u,
        RollingStockImport: false, DiagnosticsProtocolVersion: 1u,
        EmergencyStop: false, Programming: false, RailCom: false,
        LocoNetGateway: false, CanFeedback: false);
    public AdapterCapabilities Current { get { lock (gate) return current; } }
    public event Action<AdapterCapabilities>? Changed;
    public void Update(MarklinSession? session)
    {
        var next = session is null ? Offline : Detect(session.StationCapabilities);
        // The compare and the swap sit under one lock, so a caller whose value already matches
        // returns without raising Changed. The event fires after the lock is released.
        lock (gate) { if (next == current) return; current = next; }
        Changed?.Invoke(next);
    }
    /// <summary>
    /// EmergencyStop follows LocomotiveControl and Programming follows the station's ConfigData
    /// flag. RailCom, LocoNetGateway and CanFeedback are always false, and every protocol version
    /// is fixed at 1.
    /// </summary>
    public static AdapterCapabilities Detect(IMarklinStationCapabilities value) => new(
        LocomotiveControl: value.LocomotiveControl, AccessoryControl: value.AccessoryControl, Feedback: value.Feedback, TrackPower: value.TrackPower,
        ControlProtocolVersion: 1, AccessoryProtocolVersion: 1, SystemProtocolVersion: 1,
        RollingStockImport: value.RosterImport, DiagnosticsProtocolVersion: 1, EmergencyStop: value.LocomotiveControl, Programming: value.ConfigData, RailCom: false, LocoNetGateway: false, CanFeedback: false);
}
