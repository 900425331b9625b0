using PelroVik.Protocol.Z21;

namespace PelroVik.Adapter.Z21Gateway;

/// <summary>The answer to one client packet: the replies for that client and the locomotive address it asked about.</summary>
public sealed record Z21PacketHandling(IReadOnlyList<Z21Packet> Responses, int? SubscribeLocomotive = null)
{
    /// <summary>
    /// Shared reply-less result, used when a packet needs no answer and subscribes nothing.
    /// </summary>
    public static Z21PacketHandling Empty { get; } = new([]);

    public static Z21PacketHandling One(Z21Packet response, int? subscribeLocomotive = null) => new([response], subscribeLocomotive);
}
