using System;
using PelroVik.Adapter.Core;
using PelroVik.Contracts;
using PelroVik.Protocol.Z21;

namespace PelroVik.Adapter.Z21;

public sealed class Z21Capabilities : IAdapterCapabilitiesProvider
{
    public static AdapterCapabilities Offline { get; } = new(false, false, false, false,
        1, 1, 1, false, 1, false, false, false, false, false);
    private readonly object gate = new();
    private AdapterCapabilities current = Offline;
    public AdapterCapabilities Current { get { lock (gate) return current; } }
    public event Action<AdapterCapabilities>? Changed;
    public void Update(Z21Session? session)
    {
        var updated = session is null ? Offline : Detect(session);
        lock (gate)
        {
            if (current == updated) return;
            current = updated;
        }
        Changed?.Invoke(updated);
    }
    public static AdapterCapabilities Detect(Z21Session session)
        => Detect(session.HardwareInfo.HardwareType, session.Firmware,
            session.SystemState.Capabilities, session.Code.Code);
    public static AdapterCapabilities Detect(Z21HardwareType hardware, Z21FirmwareVersion firmware,
        Z21DeviceCapabilities declared, Z21LockCode code)
    {
        var extended = declared == Z21DeviceCapabilities.None;
        var reducedWrite = code == Z21LockCode.Z21StartLocked ||
            declared.HasFlag(Z21DeviceCapabilities.NeedsUnlockCode);
        var z21 = hardware is Z21HardwareType.Z21Old or Z21HardwareType.Z21New or Z21HardwareType.Z21Start or Z21HardwareType.SmartRail or Z21HardwareType.Z21Small or Z21HardwareType.Z21Xl ||
            (hardware == Z21HardwareType.Unknown && declared != Z21DeviceCapabilities.None);
        var accessoriesLimited = z21 && !reducedWrite && (extended || declared.HasFlag(Z21DeviceCapabilities.LocomotiveCommands));
        var accessoryQueryLimited = z21 && !reducedWrite && (extended || declared.HasFlag(Z21DeviceCapabilities.AccessoryCommands));
        var canAvailable = z21 && (extended || declared.HasFlag(Z21DeviceCapabilities.DetectorCommands));
        var broadcasts = z21 && firmware >= new Z21FirmwareVersion(1, 29) &&
            (extended || declared.HasFlag(Z21DeviceCapabilities.RailCom));
        var detectorPolling = firmware >= new Z21FirmwareVersion(1, 20) &&
            hardware is (Z21HardwareType.Z21New or Z21HardwareType.Z21Start);
        var rBusPolling = firmware >= new Z21FirmwareVersion(1, 30) &&
            hardware is (Z21HardwareType.Z21New or Z21HardwareType.Z21Start or Z21HardwareType.Z21Xl);
        return new AdapterCapabilities(accessoriesLimited, accessoryQueryLimited, canAvailable,
            z21 && !reducedWrite, 1, 1, 1, false, 1, accessoriesLimited,
            z21 && !reducedWrite, broadcasts, detectorPolling, rBusPolling);
    }
}
