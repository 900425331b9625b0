/*
 * Names the 16-bit header values that identify Z21 packet types, and lets the datagram decoder
 * test whether a header is one of them. Z21DatagramCodec.Decode calls IsKnown on each packet's
 * header to choose between Z21Packet and UnknownZ21Packet, so a value declared here but left out
 * of the set decodes as unknown.
 */
namespace PelroVik.Protocol.Z21;

public static class Z21Headers
{
    /// <summary>
    /// Headers go on the wire little-endian after the length field, so 0x0040 appears as bytes 40
    /// 00.
    /// </summary>
    public const ushort SerialNumber = 0x0010;
    public const ushort Code = 0x0018;
    public const ushort HardwareInfo = 0x001A;
    public const ushort Logoff = 0x0030;

    public const ushort XBus = 0x0040;
    public const ushort SetBroadcastFlags = 0x0050;
    public const ushort GetBroadcastFlags = 0x0051;
    public const ushort GetLocoMode = 0x0060;
    public const ushort SetLocoMode = 0x0061;
    public const ushort GetTurnoutMode = 0x0070;
    public const ushort SetTurnoutMode = 0x0071;

    public const ushort RBusDataChanged = 0x0080;
    public const ushort RBusGetData = 0x0081;
    public const ushort RBusProgramModule = 0x0082;
    public const ushort SystemStateChanged = 0x0084;
    public const ushort SystemStateGetData = 0x0085;
    public const ushort RailComDataChanged = 0x0088;
    public const ushort RailComGetData = 0x0089;

    public const ushort LocoNetZ21Rx = 0x00A0;
    public const ushort LocoNetZ21Tx = 0x00A1;
    public const ushort LocoNetFromLan = 0x00A2;
    public const ushort LocoNetDispatchAddress = 0x00A3;
    public const ushort LocoNetDetector = 0x00A4;

    public const ushort BoosterSetPower = 0x00B2;
    public const ushort BoosterGetDescription = 0x00B8;
    public const ushort BoosterSetDescription = 0x00B9;
    public const ushort BoosterSystemStateChanged = 0x00BA;
    public const ushort BoosterSystemStateGetData = 0x00BB;

    public const ushort CanDetector = 0x00C4;
    public const ushort CanDeviceGetDescription = 0x00C8;
    public const ushort CanDeviceSetDescription = 0x00C9;
    public const ushort CanBoosterSystemStateChanged = 0x00CA;
    public const ushort CanBoosterSetTrackPower = 0x00CB;

    /// <summary>
    /// The four fast-clock values run consecutively from 0x00CC to 0x00CF; Z21FastClockSettings
    /// reports FastClockSettingsGet as its header.
    /// </summary>
    public const ushort FastClockControl = 0x00CC;
    public const ushort FastClockData = 0x00CD;
    public const ushort FastClockSettingsGet = 0x00CE;
    public const ushort FastClockSettingsSet = 0x00CF;

    public const ushort DecoderGetDescription = 0x00D8;
    public const ushort DecoderSetDescription = 0x00D9;
    public const ushort DecoderSystemStateChanged = 0x00DA;
    public const ushort DecoderSystemStateGetData = 0x00DB;

    public const ushort ZLinkHardwareInfo = 0x00E8;

    /// <summary>
    /// Holds all 42 constants declared above; a new constant not listed here makes IsKnown return
    /// false, and packets with that header decode as UnknownZ21Packet.
    /// </summary>
    private static readonly HashSet<ushort> Known = new()
    {
        SerialNumber, Code, HardwareInfo, Logoff,
        XBus, SetBroadcastFlags, GetBroadcastFlags, GetLocoMode, SetLocoMode, GetTurnoutMode, SetTurnoutMode,
        RBusDataChanged, RBusGetData, RBusProgramModule, SystemStateChanged, SystemStateGetData, RailComDataChanged, RailComGetData,
        LocoNetZ21Rx, LocoNetZ21Tx, LocoNetFromLan, LocoNetDispatchAddress, LocoNetDetector,
        BoosterSetPower, BoosterGetDescription, BoosterSetDescription, BoosterSystemStateChanged, BoosterSystemStateGetData,
        CanDetector, CanDeviceGetDescription, CanDeviceSetDescription, CanBoosterSystemStateChanged, CanBoosterSetTrackPower,
        FastClockControl, FastClockData, FastClockSettingsGet, FastClockSettingsSet,
        DecoderGetDescription, DecoderSetDescription, DecoderSystemStateChanged, DecoderSystemStateGetData,
        ZLinkHardwareInfo
    };

    /// <summary>
    /// Hash-set lookup, so the cost does not grow with the number of headers; any value not in the
    /// set, including 0, returns false.
    /// </summary>
    public static bool IsKnown(ushort header) => Known.Contains(header);
}
