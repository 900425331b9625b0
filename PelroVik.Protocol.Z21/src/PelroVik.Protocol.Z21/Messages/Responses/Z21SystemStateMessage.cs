namespace PelroVik.Protocol.Z21;

/// <summary>
/// A LAN_SYSTEMSTATE_DATACHANGED / LAN_SYSTEMSTATE_GETDATA válasz-üzenet (LAN header <c>0x84</c>):
/// áramerősségek, hőmérséklet, feszültségek, a központ állapota és képességei.
/// </summary>
public sealed record Z21SystemStateMessage(
    short MainCurrent,
    short ProgrammingCurrent,
    short FilteredMainCurrent,
    short Temperature,
    ushort SupplyVoltage,
    ushort TrackVoltage,
    Z21CentralState CentralState,
    Z21CentralStateExtended ExtendedState,
    Z21DeviceCapabilities Capabilities) : IZ21Message
{
    /// <summary>LAN alcsomag-tag (<c>0x0084</c>).</summary>
    public ushort Header => 0x84; // 132d — LAN_SYSTEMSTATE_GETDATA
}
