// Runs the Z21 command-station stand-in on 127.0.0.1 until Ctrl+C: dotnet run --project stubs/z21 -- [--port 21105]
using PelroVik.Stubs.Z21;

var port = args is ["--port", var value] ? int.Parse(value) : 21105;
await using var station = Z21StationStub.Start(port);
Console.WriteLine($"Z21 stand-in listening on 127.0.0.1:{station.Port}/udp (Ctrl+C to stop)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
