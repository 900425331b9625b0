namespace PelroVik.Protocol.Z21;

/// <summary>
/// A LAN_X_GET_VERSION válasza (LAN header <c>0x40</c>): az X-Bus protokoll verziója és a
/// parancsközpont azonosítója.
/// </summary>
/// <param name="XBusVersion">Az X-Bus protokoll-verzió.</param>
/// <param name="CommandStationId">A parancsközpont azonosítója.</param>
public sealed record Z21XBusVersionMessage(byte XBusVersion, byte CommandStationId) : IZ21Message
{
    /// <summary>LAN alcsomag-tag (<c>0x0040</c>).</summary>
    public ushort Header => 0x0040; // 64 — LAN_X_GET_VERSION
}
