/*
 * Builds and parses Märklin CAN frames carried as fixed 13-byte datagrams, plus the counters,
 * bounded history and JSON-lines capture used to observe them. MarklinCanIdCodec packs priority,
 * command, response flag and a 16-bit hash into a 29-bit identifier. MarklinCanFrame checks that
 * identifier, the DLC and the data on every construction path. MarklinCanHash derives the hash
 * field from a 32-bit UID or a 13-bit sequence number, and MarklinCanHashManager moves a node's
 * own hash away from hashes seen on the bus. Replay decodes captured hex through
 * DecodeNetworkDatagram, so captured frames pass the same checks as any decoded datagram.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// LastFrameUtc stays null until a frame has been transmitted or received; the three Known counts
/// are whatever the caller passes to Snapshot, zero by default.
/// </summary>
public sealed record MarklinCanDiagnosticSnapshot(long FramesTransmitted, long FramesReceived, long InvalidFrames, long Timeouts, long UnknownCommands, long HashCollisions, long ConfigStreams, long S88Events, DateTimeOffset? LastFrameUtc, int KnownParticipants, int KnownLocomotives, int KnownAccessories);
/// <summary>
/// Counters use Interlocked so several threads can report at once; only Transmitted and Received
/// stamp the last-frame time, stored as Unix milliseconds with 0 meaning none yet. Snapshot reads
/// each field separately, so under concurrent updates its values may come from slightly different
/// moments.
/// </summary>
public sealed class MarklinCanDiagnostics{private long transmitted,received,invalid,timeouts,unknown,collisions,streams,s88,lastFrameUnixMs;public void Transmitted(){Interlocked.Increment(ref transmitted);Touch();}public void Received(){Interlocked.Increment(ref received);Touch();}public void Invalid()=>Interlocked.Increment(ref invalid);public void Timeout()=>Interlocked.Increment(ref timeouts);public void Unknown()=>Interlocked.Increment(ref unknown);public void Collision()=>Interlocked.Increment(ref collisions);public void ConfigStream()=>Interlocked.Increment(ref streams);public void S88()=>Interlocked.Increment(ref s88);public MarklinCanDiagnosticSnapshot Snapshot(int participants=0,int locomotives=0,int accessories=0){var t=Interlocked.Read(ref lastFrameUnixMs);return new(Interlocked.Read(ref transmitted),Interlocked.Read(ref received),Interlocked.Read(ref invalid),Interlocked.Read(ref timeouts),Interlocked.Read(ref unknown),Interlocked.Read(ref collisions),Interlocked.Read(ref streams),Interlocked.Read(ref s88),t==0?null:DateTimeOffset.FromUnixTimeMilliseconds(t),participants,locomotives,accessories);}private void Touch()=>Interlocked.Exchange(ref lastFrameUnixMs,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());}
/// <summary>
/// Capacity of zero or less throws; Add drops the oldest entries first, so with capacity 3 a fourth
/// entry discards the first. FrameObserved fires after the lock is released, so handlers do not
/// block other Add or Snapshot calls, and Snapshot returns a copied array.
/// </summary>
public sealed class MarklinCanFrameMonitor{private int capacity;private readonly Queue<MarklinCanMonitorEntry> entries;private readonly object gate=new();public MarklinCanFrameMonitor(int capacity){this.capacity=capacity;if(capacity<=0)throw new ArgumentOutOfRangeException(nameof(capacity));entries=new(capacity);}public event Action<MarklinCanMonitorEntry>? FrameObserved;public void Add(MarklinCanMonitorEntry entry){lock(gate){while(entries.Count>=capacity)entries.Dequeue();entries.Enqueue(entry);}FrameObserved?.Invoke(entry);}public IReadOnlyList<MarklinCanMonitorEntry> Snapshot(){lock(gate)return entries.ToArray();}}
public sealed record MarklinCanCaptureEntry(DateTimeOffset Timestamp,MarklinCanFrameDirection Direction,string Data);
/// <summary>
/// Replay is lazy: blank lines are skipped, entries whose Direction differs from a given filter are
/// skipped, and bad hex or a malformed datagram throws only when enumeration reaches that line. A
/// line that deserializes to null throws MarklinCanProtocolException, while malformed JSON surfaces
/// as the serializer's own exception.
/// </summary>
public static class MarklinCanCapture{public static string Serialize(MarklinCanCaptureEntry entry)=>JsonSerializer.Serialize(entry);public static MarklinCanCaptureEntry Deserialize(string line)=>JsonSerializer.Deserialize<MarklinCanCaptureEntry>(line)??throw new MarklinCanProtocolException("Invalid Märklin CAN capture entry.");public static IEnumerable<MarklinCanFrame> Replay(IEnumerable<string> lines,MarklinCanFrameDirection? direction=null){foreach(var line in lines.Where(value=>!string.IsNullOrWhiteSpace(value))){var entry=Deserialize(line);if(direction is not null&&entry.Direction!=direction)continue;byte[] bytes;try{bytes=Convert.FromHexString(entry.Data);}catch(FormatException error){throw new MarklinCanProtocolException("Invalid capture hex: "+error.Message);}yield return MarklinCanFrame.DecodeNetworkDatagram(bytes);}}}
public sealed class MarklinCanProtocolException : Exception
{
    public MarklinCanProtocolException(string message) : base(message) { }
}

public readonly record struct MarklinCanIdentifier(byte Priority, MarklinCanCommand Command, bool Response, ushort Hash);

/// <summary>Marklin 29-bit CAN identifier codec.</summary>
public static class MarklinCanIdCodec
{
    /// <summary>
    /// Bits 0..15 hash, bit 16 response, 17..24 command, 25..28 priority; all fields at their
    /// maximum give exactly this value.
    /// </summary>
    public const uint MaximumIdentifier = 0x1FFF_FFFFu;

    public static uint Encode(byte priority, MarklinCanCommand command, bool response, ushort hash)
    {
        if (priority > 0x0F)
            throw new ArgumentOutOfRangeException(nameof(priority));

        // Only priority needs a range check, since command is a byte and hash a ushort and neither
        // can spill into a neighbour. Example: priority 0, command value 1, no response, hash
        // 0x0300 gives 0x00020300.
        return (uint)((priority << 25) | ((byte)command << 17) | (response ? 1 << 16 : 0) | hash);
    }

    public static uint Encode(MarklinCanPriority priority, MarklinCanCommand command, bool response, ushort hash) =>
        Encode((byte)priority, command, response, hash);

    public static MarklinCanIdentifier Decode(uint identifier)
    {
        if (identifier > MaximumIdentifier)
            throw new MarklinCanProtocolException("CAN identifier exceeds 29 bits.");

        return new((byte)((identifier >> 25) & 0x0F),
            (MarklinCanCommand)(byte)((identifier >> 17) & 0xFF),
            (identifier & 0x1_0000) != 0,
            (ushort)identifier);
    }
}

/// <summary>Single CAN-over-Ethernet datagram: four-byte ID, DLC, and eight-data-byte array.</summary>
public sealed class MarklinCanFrame
{
    public const int NetworkLength = 13;

    public uint RawCanId { get; }
    /// <summary>
    /// Each of these getters re-decodes RawCanId on every access; the constructor has already
    /// rejected identifiers over 29 bits, so they cannot throw.
    /// </summary>
    public byte Priority => MarklinCanIdCodec.Decode(RawCanId).Priority;
    public MarklinCanCommand Command => MarklinCanIdCodec.Decode(RawCanId).Command;
    public bool Response => MarklinCanIdCodec.Decode(RawCanId).Response;
    public ushort Hash => MarklinCanIdCodec.Decode(RawCanId).Hash;
    public byte Dlc { get; }
    public byte[] Data { get; }

    public MarklinCanFrame(uint rawCanId, byte dlc, ReadOnlySpan<byte> data)
    {
        // Called only for its range check; the decoded value is discarded.
        MarklinCanIdCodec.Decode(rawCanId);
        if (dlc > 8)
            throw new MarklinCanProtocolException("CAN DLC must be between 0 and 8.");
        // data may be longer than dlc, up to 8 bytes; only the first dlc bytes are kept and Data
        // is always 8 bytes with a zero tail.
        if (data.Length < dlc || data.Length > 8)
            throw new MarklinCanProtocolException("CAN data does not match the DLC.");
        RawCanId = rawCanId;
        Dlc = dlc;
        Data = new byte[8];
        data[..dlc].CopyTo(Data);
    }

    public static MarklinCanFrame Create(MarklinCanPriority priority, MarklinCanCommand command,
        bool response, ushort hash, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > 8)
            throw new MarklinCanProtocolException("CAN payload exceeds eight bytes.");

        return new(MarklinCanIdCodec.Encode(priority, command, response, hash), (byte)payload.Length, payload);
    }

    public byte[] EncodeNetworkDatagram()
    {
        var result = new byte[NetworkLength];
        // Bytes 0..3 hold the identifier big-endian, byte 4 the DLC, and bytes 5..12 all eight
        // data bytes including zero padding.
        BinaryPrimitives.WriteUInt32BigEndian(result, RawCanId);
        result[4] = Dlc;
        Data.CopyTo(result, 5);
        return result;
    }

    public static MarklinCanFrame DecodeNetworkDatagram(ReadOnlySpan<byte> datagram)
    {
        if (datagram.Length != NetworkLength)
            throw new MarklinCanProtocolException(
                $"CAN-over-Ethernet datagram must contain exactly {NetworkLength} bytes.");

        var dlc = datagram[4];
        if (dlc > 8)
            throw new MarklinCanProtocolException("CAN-over-Ethernet datagram has an invalid DLC.");

        // Covers the bytes after the used data; with DLC 2 that is bytes 7..12, and with DLC 8 the
        // range is empty.
        if (datagram[(5 + dlc)..].IndexOfAnyExcept((byte)0) >= 0)
            throw new MarklinCanProtocolException("Unused CAN-over-Ethernet data bytes must be zero.");

        // The full 8-byte slice is passed and the constructor keeps only the first dlc bytes, the
        // rest having just been checked as zero; the constructor also rejects a 32-bit identifier
        // above 29 bits.
        return new(
            BinaryPrimitives.ReadUInt32BigEndian(datagram),
            dlc,
            datagram.Slice(5, 8));
    }

    /// <summary>
    /// Only used data bytes are printed, so identifier 0x00020300 with DLC 0 renders as "00020300 0
    /// ".
    /// </summary>
    public override string ToString() =>
        $"{RawCanId:X8} {Dlc} {Convert.ToHexString(Data.AsSpan(0, Dlc))}";
}

public static class MarklinCanBinary
{
    public static uint ReadUInt32(ReadOnlySpan<byte> value) => BinaryPrimitives.ReadUInt32BigEndian(value);
    public static ushort ReadUInt16(ReadOnlySpan<byte> value) => BinaryPrimitives.ReadUInt16BigEndian(value);
    public static void WriteUInt32(Span<byte> value, uint data) => BinaryPrimitives.WriteUInt32BigEndian(value, data);
    public static void WriteUInt16(Span<byte> value, ushort data) => BinaryPrimitives.WriteUInt16BigEndian(value, data);
}

/// <summary>Bit encoding used by CAN identifier hash fields.</summary>
public static class MarklinCanHash
{
    /// <summary>
    /// Normalize clears bits 7..10 via the mask and then sets bits 8 and 9, leaving 12 free bits,
    /// so only 4096 normalized values exist.
    /// </summary>
    private const ushort Cs1Bits = 0x0300;
    private const ushort Cs1Mask = 0xF87F;

    /// <summary>
    /// UID 0x12345678 folds to 0x1234 ^ 0x5678 = 0x444C, normalized to 0x434C.
    /// </summary>
    public static ushort FromUid(uint uid) => Normalize((ushort)((uid >> 16) ^ uid));

    public static ushort Normalize(ushort value) => (ushort)((value & Cs1Mask) | Cs1Bits);

    public static ushort EncodeSequence(int sequence)
    {
        if (sequence is < 0 or > 8191)
            throw new ArgumentOutOfRangeException(nameof(sequence));

        // The low seven bits stay in bits 0..6 and the upper six move to bits 10..15, so bits 7..9
        // are clear and the result never equals a normalized hash. Example: 200 (0xC8) becomes
        // 0x48 | 0x400 = 0x0448.
        return (ushort)((sequence & 0x7F) | ((sequence & 0x1F80) << 3));
    }

    /// <summary>
    /// Reverses EncodeSequence, ignoring bits 7..9: 0x0448 gives 0x48 | 0x80 = 200.
    /// </summary>
    public static int DecodeSequence(ushort hash) => (hash & 0x7F) | ((hash >> 3) & 0x1F80);
}

/// <summary>Tracks observed hashes and moves to a free hash when another node uses the current one.</summary>
public sealed class MarklinCanHashManager
{
    private readonly uint uid;
    private readonly object gate = new();
    private readonly HashSet<ushort> observed = [];
    private ushort current;

    public MarklinCanHashManager(uint uid)
    {
        if (uid is 0 or uint.MaxValue) throw new ArgumentOutOfRangeException(nameof(uid));

        this.uid = uid;
        current = MarklinCanHash.FromUid(uid);
    }

    public ushort Current { get { lock (gate) return current; } }
    public int CollisionCount { get; private set; }

    /// <returns><see langword="true"/> when a collision caused a hash change.</returns>
    public bool Observe(ushort remoteHash)
    {
        lock (gate)
        {
            // Every remote hash is remembered, colliding or not, so a replacement avoids all
            // hashes ever seen.
            observed.Add(remoteHash);
            if (remoteHash != current)
                return false;

            CollisionCount++;
            // Candidates step from the UID-derived base, not from the current hash, and skip
            // anything observed, including the current hash just added. Normalization can map
            // neighbouring attempts to the same value; once all 4096 reachable values are
            // observed, the loop ends and throws.
            for (var attempt = 1; attempt <= ushort.MaxValue; attempt++)
            {
                var candidate = MarklinCanHash.Normalize(unchecked((ushort)
                    (MarklinCanHash.FromUid(uid) + attempt)));
                if (!observed.Contains(candidate))
                {
                    current = candidate;
                    return true;
                }
            }

            throw new MarklinCanProtocolException("No collision-free Märklin CAN hash is available.");
        }
    }
}
