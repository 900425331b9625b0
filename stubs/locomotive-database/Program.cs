// Stand-in for the central locomotive database server (see LocomotiveDatabaseStub.cs).
// Usage: dotnet run --project stubs/locomotive-database -- [--port 8090] [--data <folder>]
namespace PelroVik.Stubs.LocomotiveDatabase;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        var port = 8090;
        string? data = null;
        for (var index = 0; index + 1 < args.Length; index++)
        {
            if (args[index] == "--port") port = int.Parse(args[index + 1], System.Globalization.CultureInfo.InvariantCulture);
            if (args[index] == "--data") data = args[index + 1];
        }
        await using var stub = await LocomotiveDatabaseStub.StartAsync(port, data);
        Console.WriteLine($"Locomotive database stand-in listening on {stub.BaseUrl}");
        await stub.WaitForShutdownAsync();
    }
}
