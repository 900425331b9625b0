/*
 * Builds and runs the Märklin adapter host from the parsed command line. Configuration is layered
 * as host defaults, then an optional JSON file, then PELROVIK__ environment variables, then the
 * command-line arguments again, so later sources win. Options, a UDP transport factory, the
 * runtime and the hosted services are registered as singletons. The process then takes one of
 * three paths: print diagnostics and exit, run a one-off connection probe and exit, or run the
 * host until shutdown. Exit code 2 means a command-line error, 1 a failed probe, and 0 success.
 */
using PelroVik.Adapter.Core;
using PelroVik.Protocol.MarklinCan;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelroVik.Contracts;
using System.Runtime.InteropServices;

namespace PelroVik.Adapter.Marklin;

/// <summary>Factory for the validated Märklin network transport implementation.</summary>
public interface IMarklinTransportFactory
{
    /// <summary>Creates a transport from the supplied alternate options or current configuration.</summary>
    IMarklinCanNetworkTransport Create(MarklinOptions? alternate = null);
}

/// <summary>Creates only validated Märklin network transports.</summary>
public sealed class MarklinTransportFactory : IMarklinTransportFactory
{
    /// <summary>
    /// Value is read on every Create call without an alternate, so each transport uses the current
    /// configuration.
    /// </summary>
    private readonly IOptions<MarklinOptions> options;
    /// <summary>Creates the factory with current operational configuration.</summary>
    public MarklinTransportFactory(IOptions<MarklinOptions> options) => this.options = options;
    /// <summary>Uses UDP implementation; unvalidated TCP framing is rejected hard.</summary>
    public IMarklinCanNetworkTransport Create(MarklinOptions? alternate = null)
    {
        // A caller can pass alternate options to probe different settings without touching
        // configuration. Auto and Udp both build the UDP transport. Tcp throws
        // NotSupportedException, and Unknown or any other value throws ArgumentException.
        MarklinOptions value = alternate ?? options.Value; return value.TransportKind switch
        {
            MarklinTransportSelection.Auto or MarklinTransportSelection.Udp =>
                new UdpMarklinCanTransport(value.NetworkOptions()),
            MarklinTransportSelection.Tcp =>
                throw new NotSupportedException("Märklin TCP framing is not validated; use UDP."),
            _ => throw new ArgumentException("Unknown Märklin network transport.")
        };
    }
}

/// <summary>Command-line entry point for the documented CS2/CS3 network adapter.</summary>
public static class MarklinProgram
{
    /// <summary>Runs the adapter journal, connection and diagnostics hosted services.</summary>
    public static async Task<int> Main(string[] args)
    {
        MarklinCommandLine command = MarklinCommandLine.Parse(args);
        // The parse error is checked before help and version, so invalid arguments return 2 even
        // when --help is also given.
        if (command.Error is not null) { Console.Error.WriteLine(command.Error); PrintHelp(); return 2; }
        if (command.Help) { PrintHelp(); return 0; }
        if (command.Version) { Console.WriteLine(PelroVik.Contracts.FoundationVersions.Application); return 0; }
        // The same arguments are added again after the JSON file and environment variables, so
        // command-line values override both.
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(command.ConfigurationArguments.ToArray());
        // optional is false, so a missing file makes startup throw. The path is resolved against
        // the current directory and reloaded when the file changes.
        if (command.Config is not null) builder.Configuration.AddJsonFile(Path.GetFullPath(command.Config), false, true);
        // The prefix is stripped and double underscores become section separators, so
        // PELROVIK__Marklin__Host maps to Marklin:Host.
        builder.Configuration.AddEnvironmentVariables("PELROVIK__");
        builder.Configuration.AddCommandLine(command.ConfigurationArguments.ToArray());
        // Removing the default providers leaves only the single-line console logger.
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(value => { value.TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff zzz "; value.SingleLine = true; });
        builder.Services.AddWindowsService(options => options.ServiceName = "PelroVik.Adapter.Marklin");
        builder.Services.AddSingleton(TimeProvider.System);
        OptionsBuilder<AdapterOptions> adapterOptions = builder.Services.AddOptions<AdapterOptions>().Configure(value => ConfigureAdapter(builder.Configuration, value));
        if (!command.Diagnostics && !command.TestConnection)
            adapterOptions.Validate(value => value.IsValid(), "Configure PelroVik:Adapter:Id and PelroVik:Server:GrpcUrl.")
                .ValidateOnStart();
        OptionsBuilder<MarklinOptions> marklinOptions = builder.Services.AddOptions<MarklinOptions>().Configure(value => ConfigureMarklin(builder.Configuration, value));
        if (!command.Diagnostics)
            marklinOptions.Validate(value => value.IsValid(), "Configure a valid Märklin UDP host, ports, bind address and timing settings. TCP is not supported.")
                .ValidateOnStart();
        // The identity is built on first resolution; SendPort is reinterpreted as uint without an
        // overflow check.
        builder.Services.AddSingleton(provider => {
            MarklinOptions options = provider.GetRequiredService<IOptions<MarklinOptions>>().Value;
            return new AdapterIdentity("marklin-can", PelroVik.Contracts.FoundationVersions.Application,
                MarklinCapabilities.Offline,
                new PelroVik.Contracts.Adapter.V1.AdapterConnectionSettings { Host = options.Host, Port = unchecked((uint)options.SendPort) });
        });
        // The capabilities interface resolves through the concrete singleton, so both
        // registrations share one instance.
        builder.Services.AddSingleton<MarklinCapabilities>(); builder.Services.AddSingleton<IAdapterCapabilitiesProvider>(value => value.GetRequiredService<MarklinCapabilities>()); builder.Services.AddSingleton<MarklinCanDiagnostics>();
        // Monitor capacity is taken from options once, when the monitor is first resolved.
        builder.Services.AddSingleton(value => new MarklinCanFrameMonitor(value.GetRequiredService<IOptions<MarklinOptions>>().Value.ProtocolMonitorCapacity));
        builder.Services.AddSingleton<IMarklinTransportFactory, MarklinTransportFactory>();
        builder.Services.AddSingleton<MarklinConnectionService>();
        builder.Services.AddSingleton<MarklinAdapterRuntime>();
        // All four handler interfaces resolve to the same runtime singleton, so one object serves
        // locomotive, accessory, system and operation commands.
        builder.Services.AddSingleton<IAdapterCommandHandler>(value => value.GetRequiredService<MarklinAdapterRuntime>());
        builder.Services.AddSingleton<IAdapterAccessoryCommandHandler>(value => value.GetRequiredService<MarklinAdapterRuntime>());
        builder.Services.AddSingleton<IAdapterSystemCommandHandler>(value => value.GetRequiredService<MarklinAdapterRuntime>());
        builder.Services.AddSingleton<IAdapterOperationHandler>(value => value.GetRequiredService<MarklinAdapterRuntime>());
        builder.Services.AddHostedService<MarklinCaptureService>(); builder.Services.AddHostedService(value => value.GetRequiredService<MarklinConnectionService>());
        builder.Services.AddHostedService<MarklinDiagnosticsLogService>(); builder.Services.AddHostedService<AdapterWorker>();
        using IHost host = builder.Build();
        // This is where option validation fires outside diagnostics mode, so invalid configuration
        // throws before any output.
        AdapterOptions adapter = host.Services.GetRequiredService<IOptions<AdapterOptions>>().Value;
        MarklinOptions marklin = host.Services.GetRequiredService<IOptions<MarklinOptions>>().Value;
        // Connecting... is printed for both the normal run and the connection probe.
        PrintStartup(adapter, marklin, !command.Diagnostics);
        if (command.Diagnostics) { PrintDiagnostics(adapter, marklin); return 0; }
        if (command.TestConnection)
        {
            // The probe runs without starting the host or its hosted services, and it cannot be
            // cancelled. Only the listed exception types become exit code 1; others propagate.
            try { var result = await host.Services.GetRequiredService<MarklinConnectionService>().TestConnectionAsync(CancellationToken.None);
                Console.WriteLine("Connected"); Console.WriteLine($"Station:      {result.Capabilities.Variant}"); Console.WriteLine($"Participants: {result.Participants.Count}");
                Console.WriteLine($"Roster:       {result.Roster.Count}"); Console.WriteLine($"System:       {result.SystemState}"); return 0; }
            catch (Exception ex) when (ex is IOException or TimeoutException or System.Net.Sockets.SocketException or Protocol.MarklinCan.MarklinCanProtocolException or InvalidOperationException or ArgumentException) { Console.Error.WriteLine("Connection failed: " + ex.Message); return 1; }
        }
        // This blocks until the host shuts down, then reports success.
        await host.RunAsync(); return 0;
    }
    private static void ConfigureAdapter(IConfiguration configuration, AdapterOptions value)
    {
        // First returns the earliest non-blank key, so Server:GrpcUrl wins over
        // PelroVik:Server:GrpcUrl. If none is set, the bound value is kept.
        value.ServerGrpcUrl = First(configuration, "Server:GrpcUrl", "PelroVik:Server:GrpcUrl", "Adapter:ServerGrpcUrl") ?? value.ServerGrpcUrl;
        value.DisplayName = First(configuration, "Adapter:DisplayName", "PelroVik:Adapter:DisplayName") ?? "Märklin CS2/CS3 Network";
        // A missing or unparsable id leaves AdapterId unchanged.
        if (Guid.TryParse(First(configuration, "Adapter:Id", "PelroVik:Adapter:Id", "Adapter:AdapterId"), out Guid id)) value.AdapterId = id;
    }
    private static void ConfigureMarklin(IConfiguration configuration, MarklinOptions value)
    {
        // The unprefixed Marklin section is bound second, so its keys overwrite the same keys from
        // PelroVik:Marklin.
        configuration.GetSection("PelroVik:Marklin").Bind(value); configuration.GetSection("Marklin").Bind(value);
        // Zero is treated as an unset UID and replaced with one derived from the adapter id. The
        // TryParse result is ignored, so derivation runs on whatever id holds.
        if (value.CanUid == 0) { Guid.TryParse(First(configuration, "Adapter:Id", "PelroVik:Adapter:Id", "Adapter:AdapterId"), out Guid id); value.CanUid = MarklinOptions.UidFromAdapterId(id); }
    }
    /// <summary>
    /// Whitespace-only values count as missing; the result is null when no key has a value.
    /// </summary>
    private static string? First(IConfiguration configuration, params string[] keys) => keys.Select(key => configuration[key]).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    /// <summary>
    /// The bind address and receive port show where replies from the station are expected.
    /// </summary>
    private static void PrintStartup(AdapterOptions adapter, MarklinOptions value, bool connecting) { Console.WriteLine("PelroVik Märklin CS2/CS3 Network Adapter " + FoundationVersions.Application); Console.WriteLine(); Console.WriteLine($"Platform: {RuntimeInformation.OSDescription.Trim()} {RuntimeInformation.OSArchitecture}"); Console.WriteLine("Server:   " + adapter.ServerGrpcUrl); Console.WriteLine($"Station:  {value.Host}:{value.SendPort} UDP"); Console.WriteLine($"Listen:   {value.LocalBindAddress}:{value.ReceivePort}"); Console.WriteLine(); if (connecting) Console.WriteLine("Connecting..."); }
    private static void PrintDiagnostics(AdapterOptions adapter, MarklinOptions value)
    {
        // The UID is shown as 8 hex digits and its derived CAN hash as 4.
        Console.WriteLine("Runtime:          " + RuntimeInformation.FrameworkDescription); Console.WriteLine($"Process:          {RuntimeInformation.ProcessArchitecture}");
        Console.WriteLine($"Adapter:          {adapter.AdapterId}"); Console.WriteLine($"Transport:        {value.TransportKind} (UDP selected; TCP unavailable)"); Console.WriteLine($"Station endpoint: {value.Host}:{value.SendPort}"); Console.WriteLine($"Receive binding:  {value.LocalBindAddress}:{value.ReceivePort}"); Console.WriteLine($"Destination mode: {value.NetworkMode}"); Console.WriteLine($"CAN UID/hash:     0x{value.CanUid:X8}/0x{MarklinCanHash.FromUid(value.CanUid):X4}");
    }
    /// <summary>
    /// Shared by the parse-error path and the --help path; the listed defaults describe option
    /// values that are not set here.
    /// </summary>
    private static void PrintHelp() => Console.WriteLine("""
        PelroVik Märklin CS2/CS3 Network Adapter

        Usage: pelrovik-marklin-adapter [options]

          --server <url>          PelroVik adapter gRPC URL
          --station-host <host>   CS2/CS3 IPv4 address or DNS hostname
          --transport <mode>      auto or udp (TCP is not validated)
          --send-port <port>      Station UDP receive port (default 15731)
          --receive-port <port>   Local UDP receive port (default 15730)
          --local-bind <address>  Local IPv4 bind address (default 0.0.0.0)
          --adapter-id <uuid>     Persistent adapter UUID
          --display-name <name>   Adapter display name
          --config <path>         Additional JSON configuration file
          --test-connection       Discover station/participants and exit
          --diagnostics           Print platform/configuration diagnostics and exit
          --version               Print version and exit
          --help                  Show this help
        """);
}
