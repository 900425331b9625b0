using Google.Protobuf;
using PelroVik.Contracts.Adapter.V1;

namespace PelroVik.Contracts.Tests;

public class AdapterV1RoundTripTests
{
    [Fact]
    public void AdapterMessageWithRegisterSurvivesBinaryRoundTrip()
    {
        var message = new AdapterMessage
        {
            ProtocolVersion = 1,
            Register = new Register
            {
                AdapterId = "marklin-1",
                AdapterType = "marklin-can",
                ProtocolVersion = 1,
                Connection = new AdapterConnectionSettings { Host = "127.0.0.1", Port = 15731 },
            },
        };

        var parsed = AdapterMessage.Parser.ParseFrom(message.ToByteArray());

        Assert.Equal(AdapterMessage.PayloadOneofCase.Register, parsed.PayloadCase);
        Assert.Equal(message, parsed);
        Assert.Equal(15731u, parsed.Register.Connection.Port);
    }

    [Fact]
    public void ServerMessageWithLocomotiveCommandSurvivesBinaryRoundTrip()
    {
        var message = new ServerMessage
        {
            ProtocolVersion = 1,
            LocomotiveCommand = new LocomotiveCommand
            {
                CommandId = "c-1",
                Kind = LocomotiveCommandKind.SetLocomotiveSpeed,
                NormalizedSpeed = 0.5,
                Direction = LocomotiveDirection.Reverse,
                Locomotives = { new LocomotiveDefinition { DigitalAddress = 3, FunctionNumbers = { 0, 1 } } },
            },
        };

        var parsed = ServerMessage.Parser.ParseFrom(message.ToByteArray());

        Assert.Equal(ServerMessage.PayloadOneofCase.LocomotiveCommand, parsed.PayloadCase);
        Assert.Equal(message, parsed);
        Assert.Equal(LocomotiveDirection.Reverse, parsed.LocomotiveCommand.Direction);
    }
}
