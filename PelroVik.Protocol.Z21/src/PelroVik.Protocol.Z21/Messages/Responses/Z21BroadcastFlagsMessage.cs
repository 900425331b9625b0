using System;

namespace PelroVik.Protocol.Z21;

/// <summary>
/// A LAN_GET_BROADCASTFLAGS lekérdezésre érkező broadcast-flags válasz (LAN header <c>0x51</c>).
/// </summary>
/// <param name="Flags">A felsorolt <see cref="Z21BroadcastFlags"/>.</param>
public sealed record Z21BroadcastFlagsMessage(Z21BroadcastFlags Flags) : IZ21Message
{
    /// <summary>LAN alcsomag-tag (<c>0x0051</c>).</summary>
    public ushort Header => 0x0051; // 81 — LAN_GET_BROADCASTFLAGS
}
