// Stand-in for a Märklin Central Station 3 (CAN over UDP): `dotnet run --project stubs/marklin-cs3 -- [--port 15731] [--bind 127.0.0.1]`.
using PelroVik.Stubs.MarklinCs3;

var port = 15731;
var bind = "127.0.0.1";
for (var index = 0; index + 1 < args.Length; index += 2)
{
    if (args[index] == "--port") port = int.Parse(args[index + 1]);
    else if (args[index] == "--bind") bind = args[index + 1];
}
await using var stub = MarklinCs3Stub.Start(port, bind);
Console.WriteLine($"Märklin CS3 stand-in listening on {bind}:{stub.Port}/udp; Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
