/*
 * Entry point of the LocoNet adapter. It parses the command line and handles parse errors, help,
 * version and port listing without building a host. Otherwise it builds a generic host whose
 * configuration layers an optional JSON file, PELROVIK__-prefixed environment variables and the
 * command-line arguments. It registers the serial transport, frame monitor, diagnostics and send
 * scheduler, plus one runtime instance that serves as all three command handlers and a hosted
 * service. The capture, connection and adapter worker services are registered alongside it.
 * Diagnostics mode skips validation, prints the settings and exits instead of running.
 */
namespace PelroVik.Adapter.LocoNet;

using System.IO.Ports;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using PelroVik.Adapter.Core;
using PelroVik.Contracts;
using PelroVik.Protocol.LocoNet;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

public static class LocoNetProgram
{
    public static async Task<int> Main(string[] args)
    {
        var command = LocoNetCommandLine.Parse(args);
        // A command-line error exits with code 2, while help, version and port listing exit with
        // 0.
        if (command.Error is not null) { Console.Error.WriteLine(command.Error); PrintHelp(); return 2; }
        if (command.Help) { PrintHelp(); return 0; }
        if (command.Version) { Console.WriteLine(FoundationVersions.Application); return 0; }
        if (command.ListPorts) { PrintPorts(); return 0; }

        // The configuration arguments go to the builder and are added again after the JSON file
        // and environment variables, so command-line values take precedence over both.
        var builder = Host.CreateApplicationBuilder(command.ConfigurationArguments.ToArray());
        // The path is resolved against the current directory, the file is required (optional is
        // false), and it is reloaded when it changes on disk.
        if (command.Config is not null) builder.Configuration.AddJsonFile(Path.GetFullPath(command.Config), false, true);
        builder.Configuration.AddEnvironmentVariables("PELROVIK__");
        builder.Configuration.AddCommandLine(command.ConfigurationArguments.ToArray());
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(static options => { options.TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff zzz "; options.SingleLine = true; });

        builder.Services.AddSingleton(TimeProvider.System);
        // In diagnostics mode the validation predicate always passes, so incomplete settings can
        // still be printed; reading the options values below runs this validation too.
        builder.Services.AddOptions<AdapterOptions>()
            .Configure(options => ConfigureAdapter(builder.Configuration, options))
            .Validate(options => command.Diagnostics || options.IsValid(), "Configure PelroVik:Adapter:Id and PelroVik:Server:GrpcUrl.")
            .ValidateOnStart();
        builder.Services.AddOptions<LocoNetOptions>()
            .Configure(options => ConfigureLocoNet(builder.Configuration, options))
            .Validate(options => command.Diagnostics || options.IsValid(), "Configure a serial port and valid LocoNet serial/scheduler settings.")
            .ValidateOnStart();
        // Advertises locomotive, accessory, feedback and track power support at protocol version
        // 1, and reports every other feature as unsupported.
        builder.Services.AddSingleton(new AdapterIdentity("loconet-intellibox-usb", FoundationVersions.Application, new(
            LocomotiveControl: true,
            AccessoryControl: true,
            Feedback: true,
            TrackPower: true,
            ControlProtocolVersion: 1,
            AccessoryProtocolVersion: 1,
            SystemProtocolVersion: 1,
            RollingStockImport: false,
            DiagnosticsProtocolVersion: 0,
            EmergencyStop: false,
            Programming: false,
            RailCom: false,
            LocoNetGateway: false,
            CanFeedback: false)));
        builder.Services.AddSingleton<ILocoNetTransport, SerialLocoNetTransport>();
        // The capacity is read from the bound LocoNet options when the monitor is first resolved,
        // so it follows the same configuration sources as the other settings.
        builder.Services.AddSingleton(provider => new LocoNetFrameMonitor(provider.GetRequiredService<IOptions<LocoNetOptions>>().Value.FrameMonitorCapacity));
        builder.Services.AddSingleton<LocoNetDiagnostics>();
        builder.Services.AddSingleton<LocoNetSendScheduler>();
        builder.Services.AddSingleton<LocoNetAdapterRuntime>();
        // These factory registrations all resolve the single runtime singleton, so the three
        // handler interfaces and the hosted service share one instance.
        builder.Services.AddSingleton<IAdapterCommandHandler>(provider => provider.GetRequiredService<LocoNetAdapterRuntime>());
        builder.Services.AddSingleton<IAdapterAccessoryCommandHandler>(provider => provider.GetRequiredService<LocoNetAdapterRuntime>());
        builder.Services.AddSingleton<IAdapterSystemCommandHandler>(provider => provider.GetRequiredService<LocoNetAdapterRuntime>());
        builder.Services.AddHostedService(provider => provider.GetRequiredService<LocoNetAdapterRuntime>());
        // Hosted services start in registration order, so the runtime starts first, followed by
        // capture, connection and the adapter worker.
        builder.Services.AddHostedService<LocoNetCaptureService>();
        builder.Services.AddHostedService<LocoNetConnectionService>();
        builder.Services.AddHostedService<AdapterWorker>();

        using var host = builder.Build();
        // Reading Value runs the option validation, so invalid settings throw here before the
        // startup banner prints.
        var adapter = host.Services.GetRequiredService<IOptions<AdapterOptions>>().Value;
        var loconet = host.Services.GetRequiredService<IOptions<LocoNetOptions>>().Value;
        PrintStartup(adapter, loconet);
        if (command.Diagnostics) { PrintDiagnostics(adapter, loconet); return 0; }
        await host.RunAsync();
        return 0;
    }

    private static void ConfigureAdapter(IConfiguration configuration, AdapterOptions value)
    {
        // Each setting takes the first non-blank value among several key spellings. The server URL
        // keeps its existing value when none is set, and the display name falls back to a fixed
        // default.
        value.ServerGrpcUrl = First(configuration, "Server:GrpcUrl", "PelroVik:Server:GrpcUrl", "Adapter:ServerGrpcUrl") ?? value.ServerGrpcUrl;
        value.DisplayName = First(configuration, "Adapter:DisplayName", "PelroVik:Adapter:DisplayName") ?? "Intellibox LocoNet USB";
        // A missing or unparsable id leaves AdapterId at its current value instead of failing
        // here.
        if (Guid.TryParse(First(configuration, "Adapter:Id", "PelroVik:Adapter:Id", "Adapter:AdapterId"), out var adapterId)) value.AdapterId = adapterId;
    }

    private static void ConfigureLocoNet(IConfiguration configuration, LocoNetOptions value)
    {
        // Both sections bind onto the same object, so any key present under LocoNet overrides the
        // same key under PelroVik:LocoNet.
        configuration.GetSection("PelroVik:LocoNet").Bind(value);
        configuration.GetSection("LocoNet").Bind(value);
    }

    /// <summary>
    /// For example, if Server:GrpcUrl is blank and PelroVik:Server:GrpcUrl is set, the second key's
    /// value is returned; the result is null when every key is blank or missing.
    /// </summary>
    private static string? First(IConfiguration configuration, params string[] keys) => keys.Select(key => configuration[key]).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    private static void PrintStartup(AdapterOptions adapter, LocoNetOptions loconet)
    {
        Console.WriteLine("PelroVik LocoNet Adapter " + FoundationVersions.Application);
        Console.WriteLine();
        Console.WriteLine($"Platform: {RuntimeInformation.OSDescription.Trim()} {RuntimeInformation.OSArchitecture}");
        Console.WriteLine("Server:   " + adapter.ServerGrpcUrl);
        Console.WriteLine($"Serial:   {loconet.SerialPort} @ {loconet.BaudRate}");
        Console.WriteLine();
        Console.WriteLine("Connecting...");
    }

    private static void PrintDiagnostics(AdapterOptions adapter, LocoNetOptions loconet)
    {
        Console.WriteLine("Runtime:  " + RuntimeInformation.FrameworkDescription);
        Console.WriteLine($"Process:  {RuntimeInformation.ProcessArchitecture}");
        Console.WriteLine($"Adapter:  {adapter.AdapterId}");
        // Prints the serial frame as data bits, the parity's first letter and the stop-bit count;
        // for example, 8 data bits with Parity.None and StopBits.One print as 8N1.
        Console.WriteLine($"Serial:   {loconet.DataBits}{loconet.Parity.ToString()[0]}{(int)loconet.StopBits}, {loconet.Handshake}");
        Console.WriteLine($"Queue:    {loconet.QueueCapacity}, echo {loconet.EchoTimeoutMs} ms, LACK {loconet.LackTimeoutMs} ms");
    }

    private static void PrintPorts()
    {
        Console.WriteLine("Available serial ports:");
        Console.WriteLine();
        // A port without a description prints only its name.
        foreach (var port in SerialPortDiscovery.List()) Console.WriteLine(port.Description is null ? port.Name : $"{port.Name}  ({port.Description})");
    }

    private static void PrintHelp() => Console.WriteLine("""
        PelroVik LocoNet Adapter

        Usage: pelrovik-loconet-adapter [options]

          --server <url>          PelroVik adapter gRPC URL
          --serial-port <name>    COM port or /dev device path
          --baud-rate <number>    Serial baud rate (default 115200)
          --adapter-id <uuid>     Persistent adapter UUID
          --display-name <name>   Adapter display name
          --config <path>         Additional JSON configuration file
          --list-ports            List available serial ports and exit
          --diagnostics           Print platform/configuration diagnostics and exit
          --version               Print version and exit
          --help                  Show this help
        """);
}
