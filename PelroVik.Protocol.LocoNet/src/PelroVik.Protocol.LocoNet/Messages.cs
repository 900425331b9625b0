using System.Collections.Generic;

namespace PelroVik.Protocol.LocoNet;

/// <summary>MOVE_SLOTS (0xBA) — every move flavour, classified as a <see cref="SlotMoveKind"/>.</summary>
public sealed record SlotMoveMessage(LocoNetFrame Value, byte Source, byte Destination, SlotMoveKind Kind) : LocoNetMessage(Value, LocoNetMessageCategory.Slots, $"Move slot {Source} to {Destination} ({Kind})")
{
    /// <summary>Builds the request: <c>0xBA 0xSS 0xDD</c>.</summary>
    public static SlotMoveMessage Create(byte source, byte destination)
    {
        var kind = source == 0 ? SlotMoveKind.DispatchGet
            : destination == 0 ? SlotMoveKind.DispatchPut
            : source == destination ? SlotMoveKind.Acquire
            : SlotMoveKind.Move;
        return new(LocoNetFrame.Create(0xBA, source, destination), source, destination, kind);
    }
}

/// <summary>LINK_SLOTS / UNLINK_SLOTS — consist multiple links.</summary>
public sealed record SlotLinkMessage(LocoNetFrame Value, byte Source, byte Destination, bool Link) : LocoNetMessage(Value, LocoNetMessageCategory.Consists, $"{(Link ? "Link" : "Unlink")} slot {Source} and {Destination}");

/// <summary>A slot status read or write.</summary>
public sealed record SlotDataMessage(
    LocoNetFrame Value,
    bool IsWrite,
    byte Slot,
    byte Status1,
    int Address,
    byte Speed,
    byte DirectionFunctions,
    byte TrackStatus,
    byte Status2,
    byte SoundFunctions,
    int ThrottleId) : LocoNetMessage(Value, LocoNetMessageCategory.Slots, $"Slot {Slot} {(IsWrite ? "write" : "read")}: address {Address}");

/// <summary>OPC_PEER_XFER (0xE5) — a LocoNet datagram between peers.</summary>
/// <param name="Data">The reassembled payload.</param>
public sealed record PeerTransferMessage(LocoNetFrame Value, byte Source, int Destination, IReadOnlyList<byte> Data) : LocoNetMessage(Value, LocoNetMessageCategory.PeerTransfer, $"Peer transfer {Source} to {Destination}")
{
    /// <summary>Packs the bit-7 ("high") bit of each payload byte into the datagram's "high bits" byte — bit <c>i</c> is byte <c>i</c>'s high bit.</summary>
    internal static byte PackHighBits(System.ReadOnlySpan<byte> data)
    {
        byte high = 0;
        for (var i = 0; i < data.Length; i++)
        {
            if ((data[i] & 0x80) != 0) high |= (byte)(1 << i);
        }

        return high;
    }

    /// <summary>Rebuilds each payload byte's high bit back from <paramref name="high"/> — the inverse of <see cref="PackHighBits"/>.</summary>
    internal static byte[] Unpack(System.ReadOnlySpan<byte> low, byte high)
    {
        var result = low.ToArray();
        for (var i = 0; i < result.Length; i++)
        {
            if ((high & (1 << i)) != 0) result[i] |= 0x80;
        }

        return result;
    }
}

/// <summary>OPC_IMM_PACKET (0xED) — ask the command station to inject a raw DCC packet onto the rails.</summary>
/// <param name="Repetitions">How many times the command station repeats the packet.</param>
/// <param name="DccPacket">The raw DCC packet bytes.</param>
public sealed record ImmediatePacketMessage(LocoNetFrame Value, byte Repetitions, IReadOnlyList<byte> DccPacket) : LocoNetMessage(Value, LocoNetMessageCategory.ImmediatePacket, $"Immediate DCC packet x{Repetitions}");
