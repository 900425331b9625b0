using PelroVik.Protocol.MarklinCan;

namespace PelroVik.Adapter.Marklin.Tests;

/// <summary>Rules of the Märklin CAN pieces the adapter added: address ranges and the config-data stream.</summary>
public sealed class ProtocolRuleTests
{
    [Theory]
    [InlineData(MarklinLocomotiveProtocol.Motorola, 1, 0x3000u)]
    [InlineData(MarklinLocomotiveProtocol.Motorola, 1024, 0x33FFu)]
    [InlineData(MarklinLocomotiveProtocol.Dcc, 1, 0x3800u)]
    [InlineData(MarklinLocomotiveProtocol.Dcc, 2048, 0x3FFFu)]
    public void AccessoryAddressesMapIntoTheirLocIdRangesAndBack(MarklinLocomotiveProtocol protocol, int address, uint locId)
    {
        Assert.Equal(locId, MarklinAccessoryAddressCodec.Encode(protocol, address));
        Assert.Equal((protocol, address), MarklinAccessoryAddressCodec.Decode(locId));
    }

    [Theory]
    [InlineData(MarklinLocomotiveProtocol.Dcc, 0)]
    [InlineData(MarklinLocomotiveProtocol.Dcc, 2049)]
    [InlineData(MarklinLocomotiveProtocol.Motorola, 1025)]
    [InlineData(MarklinLocomotiveProtocol.Mfx, 1)]
    public void AccessoryAddressOutsideItsRangeIsRejected(MarklinLocomotiveProtocol protocol, int address)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => MarklinAccessoryAddressCodec.Encode(protocol, address));
    }

    [Fact]
    public void LocomotiveIdsOutsideAccessoryRangesDecodeAsUnknown()
    {
        Assert.Equal(MarklinLocomotiveProtocol.Unknown, MarklinAccessoryAddressCodec.Decode(0x4006).Protocol);
        Assert.Equal(MarklinLocomotiveProtocol.Unknown, MarklinAccessoryAddressCodec.Decode(0x2FFF).Protocol);
    }

    [Fact]
    public void ConfigDataStreamIsReassembledAndCorruptionIsRejected()
    {
        var content = "lokomotive\n .name=BR 86\n .uid=0x4006\n .typ=mfx\n .mfxuid=0x7c7c1234\n"u8.ToArray();
        var frames = MarklinConfigDataCodec.Encode(content);

        var assembler = new MarklinConfigDataAssembler();
        Assert.Equal(content, frames.Select(assembler.Push).ToList()[^1]);
        var roster = Assert.Single(MarklinRosterCodec.Parse(System.Text.Encoding.UTF8.GetString(content)));
        Assert.Equal(("mfx:7c7c1234", (ushort?)6), (roster.ExternalReference, roster.Sid));

        var corrupted = frames.ToList();
        var data = corrupted[1].StreamData.ToArray();
        data[7] ^= 0x01;
        corrupted[1] = corrupted[1] with { StreamData = data };
        var checking = new MarklinConfigDataAssembler();
        Assert.Throws<MarklinCanProtocolException>(() => corrupted.Select(checking.Push).ToList());
        Assert.Throws<MarklinCanProtocolException>(() => new MarklinConfigDataAssembler().Push(frames[1]));
    }
}
