/*
 * Maps a Z21 session's hardware type, firmware version, declared capability flags and lock code to
 * an AdapterCapabilities value, and holds the latest result for readers. Update works out the new
 * value outside the lock and swaps it in under the lock. It raises Changed only when the new value
 * differs from the stored one. A null session yields the all-off Offline value.
 */
using System;
using PelroVik.Adapter.Core;
using PelroVik.Contracts;
using PelroVik.Protocol.Z21;

namespace PelroVik.Adapter.Z21;

public sealed class Z21Capabilities : IAdapterCapabilitiesProvider
{
    /// <summary>
    /// Baseline with every flag false and every numeric slot at 1; Detect builds the same
    /// 14-argument shape.
    /// </summary>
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
            // Skipping equal values keeps listeners from seeing repeated notifications, and the
            // event is raised only after the lock is released.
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
        // An empty flag set counts as "nothing declared", which turns each flag-gated feature on
        // rather than off.
        var undeclared = declared == Z21DeviceCapabilities.None;
        var reducedWrite = code == Z21LockCode.Z21StartLocked ||
            declared.HasFlag(Z21DeviceCapabilities.NeedsUnlockCode);
        // Unknown hardware counts as a Z21 only when it declared some flags. Example: Z21New,
        // firmware 1.29, no declared flags and not locked gives locomotive, accessory, feedback
        // and RailCom on, LocoNet gateway on (1.29 ≥ 1.20) and CAN feedback off (1.29 < 1.30).
        var z21 = hardware is Z21HardwareType.Z21Old or Z21HardwareType.Z21New or Z21HardwareType.Z21Start or Z21HardwareType.SmartRail or Z21HardwareType.Z21Small or Z21HardwareType.Z21Xl ||
            (hardware == Z21HardwareType.Unknown && declared != Z21DeviceCapabilities.None);
        var locomotiveControl = z21 && !reducedWrite && (undeclared || declared.HasFlag(Z21DeviceCapabilities.LocomotiveCommands));
        var accessoryControl = z21 && !reducedWrite && (undeclared || declared.HasFlag(Z21DeviceCapabilities.AccessoryCommands));
        var feedback = z21 && (undeclared || declared.HasFlag(Z21DeviceCapabilities.DetectorCommands));
        var railCom = z21 && firmware >= new Z21FirmwareVersion(1, 29) &&
            (undeclared || declared.HasFlag(Z21DeviceCapabilities.RailCom));
        var locoNetGateway = firmware >= new Z21FirmwareVersion(1, 20) &&
            hardware is (Z21HardwareType.Z21New or Z21HardwareType.Z21Start);
        var canFeedback = firmware >= new Z21FirmwareVersion(1, 30) &&
            hardware is (Z21HardwareType.Z21New or Z21HardwareType.Z21Start or Z21HardwareType.Z21Xl);
        return new AdapterCapabilities(locomotiveControl, accessoryControl, feedback,
            z21 && !reducedWrite, 1, 1, 1, false, 1, locomotiveControl,
            z21 && !reducedWrite, railCom, locoNetGateway, canFeedback);
    }
}
