/*
 * Result of parsing a byte stream: frames plus counts of rejected input.
 */
namespace PelroVik.Protocol.LocoNet;

public sealed record LocoNetParseBatch(IReadOnlyList<LocoNetFrame> Frames, int NoiseBytes, int ChecksumErrors, int InvalidLengths);
