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
        NativeMaximumSpeed: 1u, NativeLocomotiveAddressMinimum: 1u, NativeLocomotiveAddressMaximum: 1u,
        RosterImport: false, NativeAccessoryAddressMinimum: 1u,
        PerLocomotiveDirection: false, AccessoryPulse: false, TurnoutState: false,
        TurnoutStateWrite: false, BinaryStateRead: false);
    public AdapterCapabilities Current { get { lock (gate) return current; } }
    public event Action<AdapterCapabilities>? Changed;
    public void Update(MarklinSession? session)
    {
        var next = session is null ? Offline : Detect(session.StationCapabilities);
        lock (gate) { if (next == current) return; current = next; }
        Changed?.Invoke(next);
    }
    public static AdapterCapabilities Detect(IMarklinStationCapabilities value) => new(
        LocomotiveControl: value.LocomotiveControl, AccessoryControl: value.AccessoryControl, Feedback: value.Feedback, TrackPower: value.TrackPower,
        NativeMaximumSpeed: 1, NativeLocomotiveAddressMinimum: 1, NativeLocomotiveAddressMaximum: 1,
        RosterImport: value.RosterImport, NativeAccessoryAddressMinimum: 1, PerLocomotiveDirection: value.LocomotiveControl, AccessoryPulse: value.ConfigData, TurnoutState: false, TurnoutStateWrite: false, BinaryStateRead: false);
}
