using Google.Protobuf;
using PelroVik.Contracts.Adapter.V1;

namespace PelroVik.Contracts.Tests;

public class AdapterV1RoundTripTests
{
    [Fact]
    public void HandKeptMessageClassesWriteTheSchemasFieldNumbers()
    {
        // The hand-kept message classes must write the descriptor's numbers, which the generated rest reads:
        // AdapterMessage.register 10, .locomotive_state_changed 20, .full_state_snapshot 23; Register.adapter_id 1,
        // .connection 7; AdapterConnectionSettings.port 2; LocomotiveObservation.speed 2; FullStateSnapshot.command_id 1.
        static string Hex(AdapterMessage message) => Convert.ToHexString(message.ToByteArray());

        // Each tag is field << 3 | wire type: 10 << 3 | 2 = 0x52; 20 << 3 | 2 = 162, written as
        // varint A2 01; 23 << 3 | 2 = 186, written as BA 01. Speed is 2 << 3 | 1 = 0x11, followed
        // by 0.5 as eight little-endian bytes.
        Assert.Equal("52070A01613A021001", Hex(new AdapterMessage { Register = new Register { AdapterId = "a", Connection = new AdapterConnectionSettings { Port = 1 } } }));
        Assert.Equal("A2010911000000000000E03F", Hex(new AdapterMessage { LocomotiveStateChanged = new LocomotiveObservation { Speed = 0.5 } }));
        Assert.Equal("BA01030A0163", Hex(new AdapterMessage { FullStateSnapshot = new FullStateSnapshot { CommandId = "c" } }));
    }
}
