// Stand-in for an ESU ECoS (text protocol over TCP): `dotnet run --project stubs/ecos -- [--port 15471]`.
using PelroVik.Stubs.ECoS;

var port = 15471;
for (var index = 0; index + 1 < args.Length; index += 2)
{
    if (args[index] == "--port") port = int.Parse(args[index + 1]);
}
await using var stub = ECoSStationStub.Start(port);
Console.WriteLine($"ECoS stand-in listening on 127.0.0.1:{stub.Port}/tcp; Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
