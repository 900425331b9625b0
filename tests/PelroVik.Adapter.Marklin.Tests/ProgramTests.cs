using System.Net;
using System.Net.Sockets;
using PelroVik.Stubs.MarklinCs3;

namespace PelroVik.Adapter.Marklin.Tests;

/// <summary>
/// DisableParallelization keeps the tests in this collection from running alongside others, so two
/// tests never swap the Console writers at the same time.
/// </summary>
[CollectionDefinition("console", DisableParallelization = true)]
public sealed class ConsoleCollection;

/// <summary>Runs the adapter's own entry point in-process (the appsettings.json beside it names 127.0.0.1).</summary>
[Collection("console")]
public sealed class ProgramTests
{
    /// <summary>
    /// Routes both standard output and error into one StringWriter and restores the previous
    /// writers in finally, even if Main throws.
    /// </summary>
    private static async Task<(int Code, string Output)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        TextWriter standard = Console.Out, error = Console.Error;
        Console.SetOut(output);
        Console.SetError(output);
        try { return (await MarklinProgram.Main(args), output.ToString()); }
        finally { Console.SetOut(standard); Console.SetError(error); }
    }

    [Theory]
    [InlineData("--help", 0, "Usage: pelrovik-marklin-adapter [options]")]
    [InlineData("--version", 0, null)]
    [InlineData("--send-port", 2, "Missing value for --send-port.")]
    [InlineData("--bogus", 2, "Unknown argument: --bogus")]
    public async Task HelpVersionAndBadArguments(string argument, int code, string? expected)
    {
        var result = await RunAsync(argument);

        Assert.Equal(code, result.Code);
        // With a null expected text, the output must contain the application version followed by a
        // newline, that is, printed on its own line.
        Assert.Contains(expected ?? PelroVik.Contracts.FoundationVersions.Application + Environment.NewLine, result.Output);
    }

    [Fact]
    public async Task DiagnosticsPrintsTheStationEndpointAndCanIdentity()
    {
        var result = await RunAsync("--diagnostics", "--send-port", "15799",
            "--adapter-id", "6f1c1f5e-2f5d-4d6b-9a51-3f1f0d6c2a11");

        Assert.Equal(0, result.Code);
        Assert.Contains("Station endpoint: 127.0.0.1:15799", result.Output);
        // The expected UID and hash are computed with the same library functions and formatted as
        // eight and four uppercase hex digits, so the line must match exactly.
        var uid = MarklinOptions.UidFromAdapterId(Guid.Parse("6f1c1f5e-2f5d-4d6b-9a51-3f1f0d6c2a11"));
        Assert.Contains($"CAN UID/hash:     0x{uid:X8}/0x{PelroVik.Protocol.MarklinCan.MarklinCanHash.FromUid(uid):X4}", result.Output);
    }

    [Fact]
    public async Task TestConnectionDiscoversTheStationAndItsRoster()
    {
        await using var stub = MarklinCs3Stub.Start();

        var result = await RunAsync("--test-connection", "--send-port", stub.Port.ToString(), "--receive-port", "0");

        Assert.Equal(0, result.Code);
        Assert.Contains("Connected", result.Output);
        Assert.Contains("Station:      Cs3", result.Output);
        Assert.Contains("Participants: 1", result.Output);
        Assert.Contains("Roster:       3", result.Output);
    }

    [Fact]
    public async Task TestConnectionWithoutStationFailsClearly()
    {
        int port;
        // Binds a UDP socket to an ephemeral loopback port only to learn a free port number. The
        // socket is then disposed, so nothing is listening there when the adapter pings.
        using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            port = ((IPEndPoint)probe.LocalEndPoint!).Port;
        }

        var result = await RunAsync("--test-connection", "--send-port", port.ToString(), "--receive-port", "0");

        // Exit code 1 separates a failed connection from the argument errors, which exit with 2.
        Assert.Equal(1, result.Code);
        Assert.Contains("Connection failed: No Märklin CAN participant answered the ping.", result.Output);
    }
}
