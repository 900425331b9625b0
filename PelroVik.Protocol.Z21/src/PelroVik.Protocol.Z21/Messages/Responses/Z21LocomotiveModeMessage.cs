namespace PelroVik.Protocol.Z21;

/// <summary>
/// A LAN_GET_LOCOMODE lekérdezésre érkező mód-válasz (LAN header <c>0x60</c>).
/// </summary>
/// <param name="Address">A lekérdezett mozdony-cím.</param>
/// <param name="Mode">A beállított dekóder protokoll: DCC vagy MM.</param>
public sealed record Z21LocomotiveModeMessage(int Address, Z21DecoderMode Mode) : IZ21Message
{
    /// <summary>LAN alcsomag-tag (<c>0x0060</c>).</summary>
    public ushort Header => 0x0060; // 96 — LAN_GET_LOCOMODE
}
