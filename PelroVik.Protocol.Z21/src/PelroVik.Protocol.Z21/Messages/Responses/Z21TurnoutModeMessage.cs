namespace PelroVik.Protocol.Z21;

/// <summary>
/// A LAN_GET_TURNOUTMODE lekérdezésre érkező mód-válasz (LAN header <c>0x70</c>).
/// </summary>
/// <param name="DecoderAddress">A lekérdezett váltó-dekóder címe.</param>
/// <param name="Mode">A beállított dekóder protokoll: DCC vagy MM.</param>
public sealed record Z21TurnoutModeMessage(int DecoderAddress, Z21DecoderMode Mode) : IZ21Message
{
    /// <summary>LAN alcsomag-tag (<c>0x0070</c>).</summary>
    public ushort Header => 0x0070; // 112 — LAN_GET_TURNOUTMODE
}
