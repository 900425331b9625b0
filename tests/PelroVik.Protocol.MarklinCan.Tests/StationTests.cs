/*
 * Checks reassembly of multi-packet status data into one buffer and parsing of that buffer as a
 * participant descriptor. Each data packet carries eight content bytes, with its sequence number
 * in the message hash. A six-byte completion carrying UID, index and packet count closes the
 * stream, and only then does Push return a result. The assembler is bound to one UID and index and
 * rejects anything outside that stream. Station variant detection from a descriptor's article
 * number is tested last.
 */
using System.Text;
using PelroVik.Protocol.MarklinCan;

namespace PelroVik.Protocol.MarklinCan.Tests;

public sealed class StationTests
{
    private const uint DeviceUid = 0x12345678;

    /// <summary>
    /// Fills three packets' worth of descriptor: two leading bytes, a 32-bit value at offset 4, the
    /// article number at 8 and the name at 16. These are the fields Parse returns.
    /// </summary>
    private static byte[] DescriptorContent()
    {
        var content = new byte[24];
        content[0] = 2;
        content[1] = 3;
        MarklinCanBinary.WriteUInt32(content.AsSpan(4), 0x1234);
        Encoding.ASCII.GetBytes("60226").CopyTo(content, 8);
        Encoding.ASCII.GetBytes("CS3 Main").CopyTo(content, 16);
        return content;
    }

    /// <summary>
    /// Slices out the eight bytes for the given sequence and sends them as a response, with the
    /// sequence encoded in the hash.
    /// </summary>
    private static MarklinStatusDataMessage Packet(byte[] content, int sequence) =>
        new(content[(sequence * 8)..((sequence + 1) * 8)], IsResponse: true, MessageHash: MarklinCanHash.EncodeSequence(sequence));

    private static MarklinStatusDataMessage Completion(uint uid, byte index, byte count) =>
        new([.. BitConverter.GetBytes(uid).Reverse(), index, count], IsResponse: true);

    [Fact]
    public void StatusDataPacketsReassembleInSequenceIntoParticipantDescriptor()
    {
        var content = DescriptorContent();
        var assembler = new MarklinStatusDataAssembler(DeviceUid, 0);

        // Packets arrive out of order and each Push returns null. The completion still yields the
        // content in sequence order.
        Assert.Null(assembler.Push(Packet(content, 2)));
        Assert.Null(assembler.Push(Packet(content, 0)));
        Assert.Null(assembler.Push(Packet(content, 1)));
        var result = assembler.Push(Completion(DeviceUid, 0, 3));

        Assert.NotNull(result);
        Assert.Equal(content, result.Content);
        Assert.Equal(new MarklinParticipantDescriptor(2, 3, 0x1234, "60226", "CS3 Main"),
            MarklinParticipantDescriptor.Parse(result.Content));
    }

    [Fact]
    public void StatusDataStreamErrorsAreRejected()
    {
        var content = DescriptorContent();
        MarklinStatusDataAssembler Started()
        {
            var value = new MarklinStatusDataAssembler(DeviceUid, 0);
            value.Push(Packet(content, 0));
            value.Push(Packet(content, 1));
            return value;
        }

        // Each case gets a fresh assembler holding packets 0 and 1, then one fault. The faults
        // are: a repeated sequence, a completion claiming three packets, the wrong index, the
        // wrong UID, a packet not flagged as a response, and a three-byte payload.
        Assert.Throws<MarklinCanProtocolException>(() => Started().Push(Packet(content, 1)));
        Assert.Throws<MarklinCanProtocolException>(() => Started().Push(Completion(DeviceUid, 0, 3)));
        Assert.Throws<MarklinCanProtocolException>(() => Started().Push(Completion(DeviceUid, 1, 2)));
        Assert.Throws<MarklinCanProtocolException>(() => Started().Push(Completion(DeviceUid + 1, 0, 2)));
        Assert.Throws<MarklinCanProtocolException>(() => Started().Push(new MarklinStatusDataMessage(content[16..], MessageHash: MarklinCanHash.EncodeSequence(2))));
        Assert.Throws<MarklinCanProtocolException>(() => Started().Push(new MarklinStatusDataMessage([1, 2, 3], IsResponse: true)));
        // Sixteen bytes are too short for a descriptor.
        Assert.Throws<MarklinCanProtocolException>(() => MarklinParticipantDescriptor.Parse(new byte[16]));
    }

    /// <summary>
    /// Article numbers map to variants, and an unknown article falls back to the caller's hint.
    /// Locomotive control is reported for every known variant. Config data is reported for the CS2
    /// row whatever the flag, but for the CS3 only when config data was observed.
    /// </summary>
    [Theory]
    [InlineData("60216", false, MarklinStationVariant.Unknown, MarklinStationVariant.Cs3Plus, false)]
    [InlineData("60226", false, MarklinStationVariant.Unknown, MarklinStationVariant.Cs3, false)]
    [InlineData("60226", true, MarklinStationVariant.Unknown, MarklinStationVariant.Cs3, true)]
    [InlineData("60215", false, MarklinStationVariant.Unknown, MarklinStationVariant.Cs2, true)]
    [InlineData("60113", false, MarklinStationVariant.Unknown, MarklinStationVariant.Unknown, false)]
    [InlineData("60113", false, MarklinStationVariant.Cs3, MarklinStationVariant.Cs3, false)]
    public void StationIsDetectedByArticleNumber(string article, bool configDataObserved,
        MarklinStationVariant hint, MarklinStationVariant expected, bool configData)
    {
        // The first participant has no descriptor, so the variant must come from the second
        // participant's descriptor.
        MarklinCanParticipant[] participants =
        [
            new(new MarklinPingMessage(0x53000001, 0x0102, 0x0040, IsResponse: true)),
            new(new MarklinPingMessage(DeviceUid, 0x0401, 0xFFFF, IsResponse: true),
                new MarklinParticipantDescriptor(0, 0, 1, article, "station")),
        ];

        var capabilities = MarklinStationDetector.Detect(participants, configDataObserved, hint);

        Assert.Equal(expected, capabilities.Variant);
        Assert.Equal(expected != MarklinStationVariant.Unknown, capabilities.LocomotiveControl);
        Assert.Equal(configData, capabilities.ConfigData);
    }
}
