// LocoNet command-station stand-in: serves a pseudo-terminal and prints its path; run the adapter with
// --serial-port <that path>. Stops on Ctrl+C.
using PelroVik.Stubs.LocoNet;

using var port = new PseudoTerminalPort(new LocoNetCommandStation());
Console.WriteLine(port.SlavePath);
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
