namespace PelroVik.Protocol.Z21;

/// <summary>
/// A LAN_GET_CODE lekérdezésre érkező lock-code válasz (LAN header <c>0x18</c>).
/// </summary>
/// <param name="Code">A dekódolt lock-code érték (<see cref="Z21LockCode"/>).</param>
/// <param name="RawCode">A válasz nyers bájt-értéke, diagnosztikához.</param>
public sealed record Z21CodeMessage(Z21LockCode Code, byte RawCode) : IZ21Message
{
    /// <summary>LAN alcsomag-tag (<c>0x0018</c>).</summary>
    public ushort Header => 0x0018; // 24 — LAN_GET_CODE
}
