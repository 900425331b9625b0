namespace PelroVik.Protocol.Z21;

/// <summary>
/// A LAN_X_GET_STATUS válaszának csomagja (LAN header <c>0x40</c>). A válasz a központ
/// állapotát hordozza (<see cref="Z21CentralState"/>).
/// </summary>
/// <param name="CentralState">A központ aktuális állapotbit-mezője.</param>
public sealed record Z21SystemStatusMessage(Z21CentralState CentralState) : IZ21Message
{
    /// <summary>LAN alcsomag-tag (<c>0x40</c>).</summary>
    public ushort Header => 0x40; // 64d
}
