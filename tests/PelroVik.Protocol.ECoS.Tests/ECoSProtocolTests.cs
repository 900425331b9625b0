/*
 * Exercises the ECoS text protocol from end to end: command serialization, the incremental parser
 * that turns bytes into replies and events, and the dispatcher that writes commands through a
 * transport. The dispatcher tests cover matching replies to commands, time-outs, priority order
 * and faulting. They build the dispatcher over InMemoryECoSTransport, whose callback answers each
 * written line, and they call Start before replies are processed. ECoSProtocolClient sits on top
 * of the dispatcher and maps replies to typed results such as system state and device information.
 */
using System.Text;
using PelroVik.Protocol.ECoS;

namespace PelroVik.Protocol.ECoS.Tests;

public sealed class ECoSProtocolTests
{
    /// <summary>
    /// Builds a dispatcher with the given timeout, a supplied or fresh diagnostics counter and a
    /// protocol monitor created with 10.
    /// </summary>
    private static ECoSCommandDispatcher Dispatcher(InMemoryECoSTransport transport, TimeSpan timeout, ECoSDiagnostics? diagnostics = null)
        => new(transport, new ECoSDispatcherOptions(timeout), diagnostics ?? new ECoSDiagnostics(), new ECoSProtocolMonitor(10), TimeProvider.System);

    [Fact]
    public void Command_is_serialized_to_one_wire_line()
    {
        var command = ECoSCommand.Set(1000, ECoSOption.Number("speed", 50), ECoSOption.Text("name", "BR \"01\""), ECoSOption.Flag("force"));

        // The text value is quoted with each inner quote doubled, options are joined by ", " and
        // the line ends in a single "\n".
        Assert.Equal("set(1000, speed[50], name[\"BR \"\"01\"\"\"], force)\n", Encoding.UTF8.GetString(command.ToWireBytes()));
        // A command name that holds a space cannot be written as one wire line, so Serialize
        // refuses it.
        Assert.Throws<ArgumentException>(() => (command with { Name = "set x" }).Serialize());
    }

    [Fact]
    public void Reply_and_event_are_parsed_from_a_split_byte_stream()
    {
        var bytes = Encoding.UTF8.GetBytes(
            "<REPLY get(1000, name, speed)>\r\n1000 name[\"Köf \"\"II\"\"\"] speed[12]\r\n<END 0 (OK)>\r\n" +
            "<EVENT 1000>\n1000 dir[1]\n<END 0 (OK)>\n");
        var parser = new ECoSProtocolParser();

        // One byte at a time: every split, including inside the two-byte UTF-8 'ö' and the CR LF pairs.
        var messages = bytes.SelectMany(value => parser.Feed(new[] { value })).ToList();
        // Complete flushes whatever the byte-by-byte feed still holds; nothing is left here
        // because both blocks end with their END lines.
        messages.AddRange(parser.Complete());

        var reply = Assert.IsType<ECoSReply>(messages[0]);
        Assert.Equal(("get", (ushort)1000), (reply.Command.Name, reply.Command.ObjectId));
        var line = Assert.Single(reply.Data);
        // The doubled quotes are undone, and the second field records that the value was quoted.
        Assert.Equal(new ECoSOptionValue("Köf \"II\"", true), line.Option("name")!.Values[0]);
        Assert.Equal(12, line.Option("speed")!.Values[0].AsInt32());
        Assert.True(reply.Error.IsSuccess);
        var ecosEvent = Assert.IsType<ECoSEvent>(messages[1]);
        Assert.Equal(1000, ecosEvent.ObjectId);
        Assert.True(ecosEvent.Data[0].Option("dir")!.Values[0].AsBoolean());
    }

    /// <summary>
    /// Each case breaks one rule: a line outside any block, a non-numeric event id, a non-numeric
    /// END code, END text without parentheses, an unterminated quote, a bare quote inside an
    /// unquoted value, a non-numeric object id, and a reply that never ends.
    /// </summary>
    [Theory]
    [InlineData("garbage\n")]
    [InlineData("<EVENT loco>\n<END 0 (OK)>\n")]
    [InlineData("<REPLY get(1)>\n<END x (OK)>\n")]
    [InlineData("<REPLY get(1)>\n<END 0 OK>\n")]
    [InlineData("<REPLY get(1)>\n1 name[\"open\n<END 0 (OK)>\n")]
    [InlineData("<REPLY get(1)>\n1 name[a\"b]\n<END 0 (OK)>\n")]
    [InlineData("<REPLY get(x)>\n<END 0 (OK)>\n")]
    [InlineData("<REPLY get(1)>\n1 name[a]\n")]
    public void Malformed_stream_is_rejected(string text)
    {
        var parser = new ECoSProtocolParser();
        // Feed and Complete run inside one lambda, so the case passes whichever of them detects
        // the fault; the reply with no END can only fail in Complete.
        Assert.Throws<ECoSProtocolException>(() => { parser.Feed(Encoding.UTF8.GetBytes(text)); parser.Complete(); });
    }

    [Fact]
    public async Task Dispatcher_matches_replies_to_commands_and_raises_events()
    {
        // The reply to get(1000, speed) comes after an event and after a reply to a command that
        // was never sent; any other command gets error 15.
        var transport = new InMemoryECoSTransport(command => command == "get(1000, speed)"
            ? "<EVENT 1000>\n1000 speed[3]\n<END 0 (OK)>\n" +
              InMemoryECoSTransport.Ok("get(5, speed)", "5 speed[99]") +
              InMemoryECoSTransport.Ok("get(1000, speed)", "1000 speed[7]")
            : $"<REPLY {command}>\n<END 15 (unknown option at 1)>\n");
        var diagnostics = new ECoSDiagnostics();
        await using var dispatcher = Dispatcher(transport, TimeSpan.FromSeconds(10), diagnostics);
        var events = new List<ECoSEvent>();
        dispatcher.EventReceived += events.Add;
        dispatcher.Start();

        var reply = await dispatcher.ExecuteAsync(ECoSCommand.Get(1000, ECoSOption.Flag("speed")), CancellationToken.None);
        var error = await Assert.ThrowsAsync<ECoSCommandException>(() => dispatcher.ExecuteAsync(ECoSCommand.Get(1000, ECoSOption.Flag("bogus")), CancellationToken.None));

        // The value is 7, not 99, so the dispatcher matched the reply by its full command text and
        // passed over the get(5, speed) reply.
        Assert.Equal("7", reply.Data.Single().Option("speed")!.FirstOrDefault());
        Assert.Equal((15, "unknown option at 1"), (error.Reply.Error.Code, error.Message));
        Assert.Equal(1000, Assert.Single(events).ObjectId);
        // Two commands were sent and three replies counted, the unmatched one among them; there
        // was one event and one error reply.
        Assert.Equal((2L, 3L, 1L, 1L), (diagnostics.Commands, diagnostics.Replies, diagnostics.Events, diagnostics.Errors));
    }

    [Fact]
    public async Task Dispatcher_times_out_an_unanswered_command_and_goes_on()
    {
        var transport = new InMemoryECoSTransport(command => command.StartsWith("get(1,", StringComparison.Ordinal)
            ? InMemoryECoSTransport.Ok(command, "1 status[GO]") : null);
        await using var dispatcher = Dispatcher(transport, TimeSpan.FromMilliseconds(100));
        dispatcher.Start();

        // The transport never answers set(1000, ...), so the 100 ms timeout fires.
        await Assert.ThrowsAsync<TimeoutException>(() => dispatcher.ExecuteAsync(ECoSCommand.Set(1000, ECoSOption.Number("speed", 0)), CancellationToken.None));
        // A later command still gets its reply, so the timeout did not stop the dispatcher;
        // status[GO] is read as track power on.
        Assert.Equal(ECoSSystemState.TrackPowerOn, await new ECoSProtocolClient(dispatcher).GetSystemStateAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Queued_commands_go_by_priority_and_a_newer_coalesced_value_supersedes_the_older()
    {
        var transport = new InMemoryECoSTransport(command => InMemoryECoSTransport.Ok(command));
        await using var dispatcher = Dispatcher(transport, TimeSpan.FromSeconds(10));
        var client = new ECoSProtocolClient(dispatcher);

        // All four commands are queued before Start, so the dispatcher orders them against each
        // other before writing any.
        var low = client.RequestViewAsync(1000, CancellationToken.None);
        var first = client.SetLocomotiveSpeedAsync(1000, 0.5, CancellationToken.None);
        var second = client.SetLocomotiveSpeedAsync(1000, 1, CancellationToken.None);
        var stop = client.EmergencyStopLocomotiveAsync(1001, CancellationToken.None);
        dispatcher.Start();
        await Task.WhenAll(low, second, stop);

        // The first speed for locomotive 1000 is replaced by the second while both are still
        // queued, so it fails and is never written.
        await Assert.ThrowsAsync<ECoSCommandSupersededException>(() => first);
        // The emergency stop goes out first, the coalesced speed next and the view request last; a
        // speed of 1 is written as speed[127].
        Assert.Equal(new[] { "set(1001, stop)", "set(1000, speed[127])", "request(1000, view)" }, transport.Written);
    }

    [Fact]
    public async Task Closed_stream_faults_the_dispatcher_and_fails_the_waiting_command()
    {
        var transport = new InMemoryECoSTransport(_ => null);
        await using var dispatcher = Dispatcher(transport, TimeSpan.FromSeconds(10));
        var faulted = new TaskCompletionSource<Exception>();
        dispatcher.Faulted += exception => faulted.TrySetResult(exception);
        dispatcher.Start();

        var waiting = dispatcher.ExecuteAsync(ECoSCommand.Get(1, ECoSOption.Flag("status")), CancellationToken.None);
        // Completing the channel makes the next read return 0, which the dispatcher treats as a
        // closed stream.
        transport.Close();

        Assert.IsType<IOException>(await faulted.Task);
        await Assert.ThrowsAsync<IOException>(() => waiting);
        // Once faulted, the dispatcher fails new commands with the same kind of error instead of
        // queueing them.
        await Assert.ThrowsAsync<IOException>(() => dispatcher.ExecuteAsync(ECoSCommand.Get(1, ECoSOption.Flag("status")), CancellationToken.None));
    }

    [Fact]
    public async Task Client_reads_device_information_over_a_transport()
    {
        // The callback answers any command with these info lines, so the written-lines check below
        // is what shows the client sent just one command.
        var transport = new InMemoryECoSTransport(command => InMemoryECoSTransport.Ok(command,
            "1 ECoS2", "1 ProtocolVersion[0.5]", "1 ApplicationVersion[4.2.9]", "1 HardwareVersion[2.0]"));
        var monitor = new ECoSProtocolMonitor(10);
        await using var dispatcher = new ECoSCommandDispatcher(transport, ECoSDispatcherOptions.Default, new ECoSDiagnostics(), monitor, TimeProvider.System);
        dispatcher.Start();

        var information = await new ECoSProtocolClient(dispatcher).GetDeviceInformationAsync(CancellationToken.None);

        // The record holds the three bracketed version values from the reply lines.
        Assert.Equal(new ECoSDeviceInformation("0.5", "4.2.9", "2.0"), information);
        Assert.Equal(new[] { "get(1, info)" }, transport.Written);
        // The monitor logged the outgoing command first and then the incoming reply.
        Assert.Equal(new[] { ECoSMonitorDirection.Tx, ECoSMonitorDirection.Rx }, monitor.Snapshot().Select(entry => entry.Direction));
    }
}
