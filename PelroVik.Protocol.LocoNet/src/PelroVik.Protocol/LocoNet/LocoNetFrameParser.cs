/*
 * Turns an incoming byte stream, fed in arbitrary chunks, into complete checksum-valid LocoNet
 * frames, carrying any unfinished tail over to the next Feed call. Each pass of the loop first
 * realigns the buffer on a byte with the high bit set, which marks an opcode. It then works out
 * the frame length, from the opcode or from the second byte. It drops bytes that cannot start a
 * frame and counts them by kind in the returned batch.
 */
namespace PelroVik.Protocol.LocoNet;

/// <summary>
/// Accumulates a byte stream and extracts complete LocoNet frames according
/// to the per-opcode length codes in the protocol.
/// </summary>
public sealed class LocoNetFrameParser
{
    /// <summary>
    /// Holds bytes not yet consumed across Feed calls; after each loop pass its first byte is an
    /// opcode or the buffer is empty.
    /// </summary>
    private readonly List<byte> buffer = new();

    /// <summary>
    /// The lower bound of 127 equals the largest accepted variable frame length, so the trimming at
    /// the end of Feed can never cut into a frame that would still fit.
    /// </summary>
    public LocoNetFrameParser(int maximumBufferedBytes = 4096)
    {
        if (maximumBufferedBytes is < 127 or > 1_048_576)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumBufferedBytes));
        }

        MaximumBufferedBytes = maximumBufferedBytes;
    }

    public int MaximumBufferedBytes { get; }

    public int BufferedBytes => buffer.Count;

    public LocoNetParseBatch Feed(ReadOnlySpan<byte> input)
    {
        if (input.Length > 0)
        {
            buffer.AddRange(input.ToArray());
        }

        List<LocoNetFrame> frames = new();
        int discarded = 0;
        int badChecksums = 0;
        int invalidLengths = 0;

        while (buffer.Count > 0)
        {
            // Data bytes have bit 7 clear, so the first byte with it set is the earliest possible
            // frame start.
            int opcodeIndex = buffer.FindIndex(value => (value & 0x80) != 0);
            if (opcodeIndex < 0)
            {
                discarded += buffer.Count;
                buffer.Clear();
                break;
            }

            if (opcodeIndex > 0)
            {
                discarded += opcodeIndex;
                buffer.RemoveRange(0, opcodeIndex);
            }

            // At least two bytes are needed because a variable-length frame carries its length in
            // the second byte.
            if (buffer.Count < 2)
            {
                break;
            }

            // Zero means the length is read from the second byte; for example, a second byte of
            // 0x0E gives a 14-byte frame.
            int length = LocoNetFrameLength.GetFixedLength(buffer[0]);
            if (length == 0)
            {
                length = buffer[1];
                // Only the opcode is dropped, so the next pass resynchronises on the following
                // opcode.
                if ((buffer[1] & 0x80) != 0 || length is < 3 or > 127)
                {
                    invalidLengths++;
                    buffer.RemoveAt(0);
                    continue;
                }
            }

            int nextOpcode = -1;
            // Checks for an opcode inside the expected frame, up to the byte before the last; the
            // final byte is left out because it holds the checksum, which is not limited to seven
            // bits.
            for (int index = 1;
                 index < Math.Min(length - 1, buffer.Count);
                 index++)
            {
                if ((buffer[index] & 0x80) != 0)
                {
                    nextOpcode = index;
                    break;
                }
            }

            // A new opcode inside the frame means the current one was cut short, so everything
            // before it is discarded and parsing restarts there.
            if (nextOpcode >= 0)
            {
                discarded += nextOpcode;
                buffer.RemoveRange(0, nextOpcode);
                continue;
            }

            // The partial frame stays buffered until more input arrives.
            if (buffer.Count < length)
            {
                break;
            }

            byte[] candidate = buffer.GetRange(0, length).ToArray();
            if (LocoNetChecksum.IsValid(candidate))
            {
                frames.Add(new LocoNetFrame(candidate));
                buffer.RemoveRange(0, length);
            }
            else
            {
                badChecksums++;
                // Only the opcode is removed, so a real frame starting inside the rejected bytes
                // can still be found.
                buffer.RemoveAt(0);
            }
        }

        // Trimming from the front keeps the newest bytes, and the trimmed ones are counted as
        // discarded.
        if (buffer.Count > MaximumBufferedBytes)
        {
            int excess = buffer.Count - MaximumBufferedBytes;
            discarded += excess;
            buffer.RemoveRange(0, excess);
        }

        return new LocoNetParseBatch(
            frames,
            discarded,
            badChecksums,
            invalidLengths);
    }

    /// <summary>
    /// Drops any partial frame without reporting it in a batch.
    /// </summary>
    public void Reset()
    {
        buffer.Clear();
    }
}
