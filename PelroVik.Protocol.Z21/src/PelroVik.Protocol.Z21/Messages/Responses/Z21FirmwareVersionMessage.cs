namespace PelroVik.Protocol.Z21;

/// <summary>
/// A LAN_X_GET_FIRMWARE_VERSION válasza (LAN header <c>0x40</c>), a központ firmware-verziójával.
/// </summary>
/// <param name="Firmware">A firmware-verzió.</param>
public sealed record Z21FirmwareVersionMessage(Z21FirmwareVersion Firmware) : IZ21Message
{
    /// <summary>LAN alcsomag-tag (<c>0x0040</c>).</summary>
    public ushort Header => 0x40; // 64 — LAN_X_GET_FIRMWARE_VERSION
}
