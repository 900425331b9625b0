/*
 * Checks two Märklin CAN rules. The accessory address codec must map a protocol and address into
 * its ID range and back. The config-data codec's frames must reassemble into the original bytes,
 * while a flipped bit, or a stream fed from its second frame, is rejected.
 */
using PelroVik.Protocol.MarklinCan;

namespace PelroVik.Adapter.Marklin.Tests;

/// <summary>Rules of the Märklin CAN pieces the adapter added: address ranges and the config-data stream.</summary>
public sealed class ProtocolRuleTests
{
    [Fact]
    public void AccessoryAddressesMapIntoTheirLocIdRangeAndBackOrAreRejected()
    {
        // Motorola address 1 encodes to 0x3000.
        Assert.Equal(0x3000u, MarklinAccessoryAddressCodec.Encode(MarklinLocomotiveProtocol.Motorola, 1));
        Assert.Equal((MarklinLocomotiveProtocol.Motorola, 1), MarklinAccessoryAddressCodec.Decode(0x3000));
        // 0x4006 decodes to Unknown rather than throwing.
        Assert.Equal(MarklinLocomotiveProtocol.Unknown, MarklinAccessoryAddressCodec.Decode(0x4006).Protocol); // a locomotive ID
        Assert.Throws<ArgumentOutOfRangeException>(() => MarklinAccessoryAddressCodec.Encode(MarklinLocomotiveProtocol.Dcc, 2049));
    }

    [Fact]
    public void ConfigDataStreamIsReassembledAndCorruptionIsRejected()
    {
        var content = "lokomotive\n .name=BR 86\n .uid=0x4006\n .typ=mfx\n .mfxuid=0x7c7c1234\n"u8.ToArray();
        var frames = MarklinConfigDataCodec.Encode(content);

        var assembler = new MarklinConfigDataAssembler();
        // Every Push result is collected, but only the last, the whole content, must equal the
        // input.
        Assert.Equal(content, frames.Select(assembler.Push).ToList()[^1]);

        // ToList copies the list and the with expression creates a new frame, so frames itself
        // stays intact for the final check.
        var corrupted = frames.ToList();
        var data = corrupted[1].StreamData.ToArray();
        // Flips the lowest bit of byte 7 in the second frame's stream data.
        data[7] ^= 0x01;
        corrupted[1] = corrupted[1] with { StreamData = data };
        var checking = new MarklinConfigDataAssembler();
        Assert.Throws<MarklinCanProtocolException>(() => corrupted.Select(checking.Push).ToList());
        // A fresh assembler that is given only the second frame throws.
        Assert.Throws<MarklinCanProtocolException>(() => new MarklinConfigDataAssembler().Push(frames[1]));
    }
}
