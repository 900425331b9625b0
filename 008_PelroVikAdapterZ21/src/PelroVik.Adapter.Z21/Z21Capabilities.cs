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
        var reducedWrite = code == Z21LockCode.AccessDenied ||
            declared.HasFlag(Z21DeviceCapabilities.ReducedTransmission);
        var z21 = hardware is Z21HardwareType.Z21Initial or Z21HardwareType.Z21New or Z21HardwareType.Z21Start or Z21HardwareType.Z21Black or Z21HardwareType.Z21Plus or Z21HardwareType.RootBoxZ21or512XL ||
            (hardware == Z21HardwareType.Unknown && declared != Z21DeviceCapabilities.None);
        var accessoriesLimited = z21 && !reducedWrite && (extended || declared.HasFlag(Z21DeviceCapabilities.AccessoryWriteLimit));
        var accessoryQueryLimited = z21 && !reducedWrite && (extended || declared.HasFlag(Z21DeviceCapabilities.AccessoryQueryLimit));
        var canAvailable = z21 && (extended || declared.HasFlag(Z21DeviceCapabilities.CanBusUnavailable));
        var broadcasts = z21 && firmware >= new Z21FirmwareVersion(1, 29) &&
            (extended || declared.HasFlag(Z21DeviceCapabilities.ExtendedLocoInfoType3));
        var detectorPolling = firmware >= new Z21FirmwareVersion(1, 20) &&
            hardware is (Z21HardwareType.Z21New or Z21HardwareType.Z21Start);
        var rBusPolling = firmware >= new Z21FirmwareVersion(1, 30) &&
            hardware is (Z21HardwareType.Z21New or Z21HardwareType.Z21Start or Z21HardwareType.RootBoxZ21or512XL);
        return new AdapterCapabilities(accessoriesLimited, accessoryQueryLimited, canAvailable,
            z21 && !reducedWrite, 1, 1, 1, false, 1, accessoriesLimited,
            z21 && !reducedWrite, broadcasts, detectorPolling, rBusPolling);
    }
}
