/*
 * Runs a Z21 LAN adapter process: parses the command line, builds a generic host, prints a startup
 * banner, then either prints diagnostics, probes the command station once, or runs the host until
 * shutdown. Exit code 2 marks a usage error, 1 a failed connection probe and 0 every other return.
 * CreateHost layers configuration sources and binds the adapter and Z21 options. It registers one
 * Z21AdapterRuntime and one Z21ConnectionService, each reachable through several service types.
 * Reading an options value in Main runs any validation CreateHost registered, so diagnostics and
 * probe modes register less of it.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelroVik.Adapter.Core;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Protocol.Z21;

namespace PelroVik.Adapter.Z21;

/// <summary>Composition root for the Roco Z21 LAN adapter.</summary>
public static class Z21Program
{
    public static async Task<int> Main(string[] args)
    {
        var command = Z21CommandLine.Parse(args);
        // A parse error wins over every other flag. It goes to standard error, help follows on
        // standard output, and the process exits with 2 without building a host.
        if (command.Error is not null) { Console.Error.WriteLine(command.Error); PrintHelp(); return 2; }
        // Help is checked before version, so passing both prints only the help.
        if (command.Help) { PrintHelp(); return 0; }
        if (command.Version) { Console.WriteLine(FoundationVersions.Application); return 0; }

        // The host is built in every remaining mode so options come through the same configuration
        // sources, but hosted services start only if RunAsync is reached.
        using var host = CreateHost(command);
        var adapter = host.Services.GetRequiredService<IOptions<AdapterOptions>>().Value;
        // In test-connection mode Z21 option validation stays registered, so invalid Z21 settings
        // raise an OptionsValidationException when the value is read here.
        var z21 = host.Services.GetRequiredService<IOptions<Z21Options>>().Value;
        // The last argument is false in diagnostics mode, which leaves out the Connecting line.
        PrintStartup(adapter, z21, !command.Diagnostics);
        if (command.Diagnostics) { PrintDiagnostics(adapter, z21); return 0; }
        if (command.TestConnection)
        {
            try
            {
                // The connection service is resolved as a plain singleton and called directly; the
                // host has not been started, so no hosted service runs alongside the probe.
                var probe = await host.Services.GetRequiredService<Z21ConnectionService>().TestConnectionAsync(CancellationToken.None);
                Console.WriteLine("Connected");
                Console.WriteLine($"Serial number:    {probe.SerialNumber}");
                // The raw hardware type prints as eight uppercase hex digits, so 0x201 appears as
                // 0x00000201.
                Console.WriteLine($"Hardware:         {probe.HardwareInfo.HardwareType} (0x{probe.HardwareInfo.RawHardwareType:X8})");
                Console.WriteLine($"Firmware:         {probe.Firmware}");
                Console.WriteLine($"Lock code:        {probe.Code.Code}");
                Console.WriteLine($"Central state:    {probe.SystemState.CentralState}");
                Console.WriteLine($"Broadcast flags:  {probe.BroadcastFlags}");
                return 0;
            }
            catch (Exception exception) when (exception is IOException or TimeoutException
                or System.Net.Sockets.SocketException or Z21ProtocolException or InvalidOperationException)
            {
                Console.Error.WriteLine($"Connection failed: {exception.Message}");
                return 1;
            }
        }
        // Starting the host first runs the ValidateOnStart checks, then the hosted services; the
        // call returns after shutdown.
        await host.RunAsync();
        return 0;
    }

    /// <summary>Builds the adapter host: the Z21 session, its runtime and the adapter worker that links it to the server.</summary>
    public static IHost CreateHost(Z21CommandLine command)
    {
        // The builder gets command.ConfigurationArguments, not args, both here and in the
        // AddCommandLine call below.
        var builder = Host.CreateApplicationBuilder(command.ConfigurationArguments.ToArray());
        // The extra JSON file is required, so a missing file throws when configuration is built,
        // and it reloads on change. A relative path resolves against the current directory.
        if (command.Config is not null) builder.Configuration.AddJsonFile(Path.GetFullPath(command.Config), false, true);
        builder.Configuration.AddEnvironmentVariables("PELROVIK__");
        // Sources added later override earlier ones, so command-line values beat environment
        // variables, which beat the JSON file and the default sources. Environment names lose
        // their PELROVIK__ prefix, so PELROVIK__Server__GrpcUrl supplies Server:GrpcUrl.
        builder.Configuration.AddCommandLine(command.ConfigurationArguments.ToArray());
        builder.Logging.ClearProviders();
        // The default logging providers are replaced by one single-line console logger with
        // millisecond timestamps that include the UTC offset.
        builder.Logging.AddSimpleConsole(static options => { options.TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff zzz "; options.SingleLine = true; });

        builder.Services.AddSingleton(TimeProvider.System);
        var adapterOptions = builder.Services.AddOptions<AdapterOptions>().Configure(options => ConfigureAdapter(builder.Configuration, options));
        // Adapter options are validated only when the host will connect to the server, that is
        // outside diagnostics and test-connection modes.
        if (!command.Diagnostics && !command.TestConnection)
            adapterOptions.Validate(options => options.IsValid(), "Configure PelroVik:Adapter:Id and PelroVik:Server:GrpcUrl.").ValidateOnStart();
        var z21Options = builder.Services.AddOptions<Z21Options>().Configure(options => ConfigureZ21(builder.Configuration, options));
        // Z21 options are validated in every mode except diagnostics, which prints IsValid
        // instead.
        if (!command.Diagnostics)
            z21Options.Validate(options => options.IsValid(), "Configure a valid Z21 host, UDP port and timing settings.").ValidateOnStart();
        // The identity is built lazily from the bound Z21 options, so its host and port follow the
        // same configuration the banner prints.
        builder.Services.AddSingleton(provider =>
        {
            var z21 = provider.GetRequiredService<IOptions<Z21Options>>().Value;
            return new AdapterIdentity("z21-lan", FoundationVersions.Application, Z21Capabilities.Offline,
                new AdapterConnectionSettings { Host = z21.Host, Port = unchecked((uint)z21.Port) });
        });
        builder.Services.AddSingleton<Z21Diagnostics>();
        // The monitor capacity is read once, when this singleton is first resolved.
        builder.Services.AddSingleton(provider => new Z21ProtocolMonitor(provider.GetRequiredService<IOptions<Z21Options>>().Value.ProtocolMonitorCapacity));
        builder.Services.AddSingleton<IZ21TransportFactory, Z21TransportFactory>();
        builder.Services.AddSingleton<Z21ConnectionService>();
        builder.Services.AddSingleton<Z21Capabilities>();
        builder.Services.AddSingleton<IAdapterCapabilitiesProvider>(provider => provider.GetRequiredService<Z21Capabilities>());
        builder.Services.AddSingleton<Z21AdapterRuntime>();
        // These factory registrations send all four handler interfaces to the single
        // Z21AdapterRuntime. Registering each interface with the type directly would create
        // separate runtime instances.
        builder.Services.AddSingleton<IAdapterCommandHandler>(provider => provider.GetRequiredService<Z21AdapterRuntime>());
        builder.Services.AddSingleton<IAdapterAccessoryCommandHandler>(provider => provider.GetRequiredService<Z21AdapterRuntime>());
        builder.Services.AddSingleton<IAdapterSystemCommandHandler>(provider => provider.GetRequiredService<Z21AdapterRuntime>());
        builder.Services.AddSingleton<IAdapterOperationHandler>(provider => provider.GetRequiredService<Z21AdapterRuntime>());
        // Hosted services start in registration order (capture, connection, diagnostics log, then
        // the adapter worker) and stop in reverse order.
        builder.Services.AddHostedService<Z21CaptureService>();
        // Registering through the factory makes the hosted service the same Z21ConnectionService
        // instance that the test-connection path resolves.
        builder.Services.AddHostedService(provider => provider.GetRequiredService<Z21ConnectionService>());
        builder.Services.AddHostedService<Z21DiagnosticsLogService>();
        builder.Services.AddHostedService<AdapterWorker>();
        return builder.Build();
    }

    private static void ConfigureAdapter(IConfiguration configuration, AdapterOptions value)
    {
        value.ServerGrpcUrl = First(configuration, "Server:GrpcUrl", "PelroVik:Server:GrpcUrl", "Adapter:ServerGrpcUrl") ?? value.ServerGrpcUrl;
        value.DisplayName = First(configuration, "Adapter:DisplayName", "PelroVik:Adapter:DisplayName") ?? "Roco Z21 LAN";
        // Only the first non-blank key is parsed. With Adapter:Id set to abc and
        // PelroVik:Adapter:Id set to a valid GUID, parsing abc fails and AdapterId keeps its
        // previous value.
        if (Guid.TryParse(First(configuration, "Adapter:Id", "PelroVik:Adapter:Id", "Adapter:AdapterId"), out var id)) value.AdapterId = id;
    }

    private static void ConfigureZ21(IConfiguration configuration, Z21Options value)
    {
        configuration.GetSection("PelroVik:Z21").Bind(value);
        // Both sections bind into the same object, and keys present under Z21 overwrite those from
        // PelroVik:Z21.
        configuration.GetSection("Z21").Bind(value);
    }

    /// <summary>
    /// Missing keys read as null and blank values count as missing. If no key has a value the
    /// result is null, and the callers fall back to a default.
    /// </summary>
    private static string? First(IConfiguration configuration, params string[] keys)
        => keys.Select(key => configuration[key]).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    private static void PrintStartup(AdapterOptions adapter, Z21Options z21, bool connecting)
    {
        Console.WriteLine($"PelroVik Roco Z21 Adapter {FoundationVersions.Application}");
        Console.WriteLine();
        Console.WriteLine($"Platform: {RuntimeInformation.OSDescription.Trim()} {RuntimeInformation.OSArchitecture}");
        Console.WriteLine($"Server:   {adapter.ServerGrpcUrl}");
        Console.WriteLine($"Z21:      {z21.Host}:{z21.Port} UDP");
        Console.WriteLine();
        if (connecting) Console.WriteLine("Connecting...");
    }

    /// <summary>
    /// Invalid Z21 settings do not throw in this mode; the IsValid result is printed instead.
    /// </summary>
    private static void PrintDiagnostics(AdapterOptions adapter, Z21Options z21)
    {
        Console.WriteLine($"Runtime:          {RuntimeInformation.FrameworkDescription}");
        Console.WriteLine($"Process:          {RuntimeInformation.ProcessArchitecture}");
        Console.WriteLine($"Adapter:          {adapter.AdapterId}");
        Console.WriteLine($"UDP endpoint:     {z21.Host}:{z21.Port} (local port {z21.LocalPort})");
        Console.WriteLine($"Timing:           request {z21.RequestTimeoutMs} ms, keep-alive {z21.KeepAliveSeconds} s, degraded {z21.DegradedAfterSeconds} s, offline {z21.OfflineAfterSeconds} s");
        Console.WriteLine($"Broadcast flags:  {z21.RequiredBroadcastFlags()}");
        Console.WriteLine($"Options valid:    {z21.IsValid()}");
    }

    /// <summary>
    /// In this raw string literal, the indentation of the closing quotes is stripped from every
    /// line.
    /// </summary>
    private static void PrintHelp() => Console.WriteLine("""
        PelroVik Roco Z21 LAN Adapter

        Usage: pelrovik-z21-adapter [options]

          --server <url>          PelroVik adapter gRPC URL
          --z21-host <host>       Z21 hostname or IP address
          --z21-port <port>       Z21 LAN UDP port (default 21105)
          --adapter-id <uuid>     Persistent adapter UUID
          --display-name <name>   Adapter display name
          --config <path>         Additional JSON configuration file
          --test-connection       Query Z21 serial, hardware, firmware and state, then exit
          --diagnostics           Print platform/configuration diagnostics and exit
          --version               Print version and exit
          --help                  Show this help
        """);
}
