/*
 * Parses the command line and handles help, version and argument errors before any host is built.
 * Otherwise it layers JSON, environment and command-line configuration, binds and validates the
 * adapter and ECoS options, and registers the ECoS services and hosted workers. After building the
 * host it prints a startup banner, then prints diagnostics, runs a one-shot connection test, or
 * runs the host until shutdown. The exit code is 2 for bad arguments, 1 for a failed connection
 * test and 0 otherwise.
 */
using System.Runtime.InteropServices;
using PelroVik.Adapter.Core;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelroVik.Protocol.ECoS;

namespace PelroVik.Adapter.ECoS;

/// <summary>Composition root for the ECoS adapter.</summary>
public static class ECoSProgram
{
    /// <summary>Runs the adapter or an explicit diagnostic command.</summary>
    public static async Task<int> Main(string[] args)
    {
        // Parse errors are checked before --help and --version, so bad arguments always exit with
        // code 2.
        ECoSCommandLine command = ECoSCommandLine.Parse(args);
        if (command.Error is not null)
        {
            Console.Error.WriteLine(command.Error);
            PrintHelp();
            return 2;
        }
        if (command.Help)
        {
            PrintHelp();
            return 0;
        }
        if (command.Version)
        {
            Console.WriteLine(FoundationVersions.Application);
            return 0;
        }

        // Command-line arguments are added again after the environment variables, and later
        // sources override earlier ones. As a result, command-line values win over both
        // environment variables and the --config file.
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(command.ConfigurationArguments.ToArray());
        // The --config file is required when given and is reloaded if it changes on disk.
        if (command.Config is string configFile)
            builder.Configuration.AddJsonFile(Path.GetFullPath(configFile), optional: false, reloadOnChange: true);
        // Only variables starting with PELROVIK__ are read, with the prefix stripped and double
        // underscores mapped to section separators, so PELROVIK__ECoS__Host becomes ECoS:Host.
        builder.Configuration.AddEnvironmentVariables("PELROVIK__");
        builder.Configuration.AddCommandLine(command.ConfigurationArguments.ToArray());
        // The default logging providers are removed, leaving one single-line console logger with
        // timestamps.
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(options =>
        {
            options.TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff zzz ";
            options.SingleLine = true;
        });
        builder.Services.AddWindowsService(options => options.ServiceName = "PelroVik.Adapter.Ecos");

        builder.Services.AddSingleton(TimeProvider.System);
        // Adapter id and server URL are not required for --diagnostics and --test-connection, so
        // those modes run without them.
        builder.Services.AddOptions<AdapterOptions>()
            .Configure(options => ConfigureAdapter(builder.Configuration, options))
            .Validate(options => command.Diagnostics || command.TestConnection || options.IsValid(),
                "Configure PelroVik:Adapter:Id and PelroVik:Server:GrpcUrl.")
            .ValidateOnStart();
        // ECoS settings are validated in every mode, including diagnostics.
        builder.Services.AddOptions<ECoSOptions>()
            .Configure(options => ConfigureECoS(builder.Configuration, options))
            .Validate(options => options.IsValid(), "Configure a valid ECoS TCP host, port and timing settings.")
            .ValidateOnStart();
        // The identity is built on first resolve from the bound ECoS options. The default switch
        // arm maps CooperativeTransient, and any undefined policy value, to
        // "cooperative-transient".
        builder.Services.AddSingleton(provider =>
        {
            ECoSOptions ecos = provider.GetRequiredService<IOptions<ECoSOptions>>().Value;
            string version = FoundationVersions.Application;
            AdapterCapabilities capabilities = new(true, true, true, true, 1, 1, 1, true, 1);
            AdapterConnectionSettings settings = new()
            {
                Host = ecos.Host,
                Port = (uint)ecos.Port,
                ControlPolicy = ecos.ControlPolicy switch
                {
                    ECoSControlPolicy.Persistent => "persistent",
                    ECoSControlPolicy.ForceTransient => "force-transient",
                    ECoSControlPolicy.ForcePersistent => "force-persistent",
                    _ => "cooperative-transient",
                },
            };
            return new AdapterIdentity("ecos-tcp", version, capabilities, settings);
        });
        builder.Services.AddSingleton<ECoSDiagnostics>();
        builder.Services.AddSingleton(provider =>
            new ECoSProtocolMonitor(provider.GetRequiredService<IOptions<ECoSOptions>>().Value.ProtocolMonitorCapacity));
        // One connection service instance is registered here and reused as a hosted service below,
        // so the connection test and the running host share it.
        builder.Services.AddSingleton<ECoSConnectionService>();
        builder.Services.AddSingleton<ECoSAdapterRuntime>();
        // All four handler interfaces resolve to the same runtime singleton.
        builder.Services.AddSingleton<IAdapterCommandHandler>(provider => provider.GetRequiredService<ECoSAdapterRuntime>());
        builder.Services.AddSingleton<IAdapterAccessoryCommandHandler>(provider => provider.GetRequiredService<ECoSAdapterRuntime>());
        builder.Services.AddSingleton<IAdapterSystemCommandHandler>(provider => provider.GetRequiredService<ECoSAdapterRuntime>());
        builder.Services.AddSingleton<IAdapterOperationHandler>(provider => provider.GetRequiredService<ECoSAdapterRuntime>());
        builder.Services.AddHostedService<ECoSCaptureService>();
        builder.Services.AddHostedService(provider => provider.GetRequiredService<ECoSConnectionService>());
        builder.Services.AddHostedService<ECoSDiagnosticsLogService>();
        builder.Services.AddHostedService<AdapterWorker>();

        using IHost host = builder.Build();
        // Reading Value runs the registered validators, so invalid options throw
        // OptionsValidationException here, before any mode-specific output.
        AdapterOptions adapter = host.Services.GetRequiredService<IOptions<AdapterOptions>>().Value;
        ECoSOptions ecos = host.Services.GetRequiredService<IOptions<ECoSOptions>>().Value;
        // Diagnostics mode omits the "Connecting..." line; the connection test still prints it.
        PrintStartup(adapter, ecos, !command.Diagnostics);
        if (command.Diagnostics)
        {
            PrintDiagnostics(adapter, ecos);
            return 0;
        }
        if (command.TestConnection)
        {
            // Only the listed exception types are reported as a failed connection with exit code
            // 1; any other exception propagates out of Main.
            try
            {
                (ECoSDeviceInformation info, ECoSSystemState state) =
                    await host.Services.GetRequiredService<ECoSConnectionService>()
                        .TestConnectionAsync(ecos.Host, ecos.Port, CancellationToken.None)
                        .ConfigureAwait(false);
                Console.WriteLine("Connected");
                Console.WriteLine($"Protocol version:    {info.ProtocolVersion}");
                Console.WriteLine($"Application version: {info.ApplicationVersion}");
                Console.WriteLine($"Hardware version:    {info.HardwareVersion}");
                Console.WriteLine($"Status:              {state}");
                return 0;
            }
            catch (Exception exception) when (exception is IOException or TimeoutException
                or System.Net.Sockets.SocketException or ECoSProtocolException or ECoSCommandException)
            {
                Console.Error.WriteLine($"Connection failed: {exception.Message}");
                return 1;
            }
        }
        // Starts the hosted services and returns once the host shuts down.
        await host.RunAsync().ConfigureAwait(false);
        return 0;
    }

    private static void ConfigureAdapter(IConfiguration configuration, AdapterOptions value)
    {
        // Keys are tried in order, so Server:GrpcUrl wins over PelroVik:Server:GrpcUrl; if none is
        // set, the existing value is kept.
        value.ServerGrpcUrl = First(configuration,
            "Server:GrpcUrl", "PelroVik:Server:GrpcUrl", "Adapter:ServerGrpcUrl") ?? value.ServerGrpcUrl;
        value.DisplayName = First(configuration, "Adapter:DisplayName", "PelroVik:Adapter:DisplayName") ?? "ESU ECoS TCP";
        // AdapterId changes only when the first non-blank key parses as a Guid; an unparsable
        // value leaves it unchanged.
        if (Guid.TryParse(First(configuration, "Adapter:Id", "PelroVik:Adapter:Id", "Adapter:AdapterId"), out Guid id))
            value.AdapterId = id;
    }

    private static void ConfigureECoS(IConfiguration configuration, ECoSOptions value)
    {
        // Both sections bind into the same object, and the second bind overwrites only the keys it
        // contains. For example, ECoS:Port overrides PelroVik:ECoS:Port, while other PelroVik:ECoS
        // values remain.
        configuration.GetSection("PelroVik:ECoS").Bind(value);
        configuration.GetSection("ECoS").Bind(value);
    }

    /// <summary>
    /// Returns null when every key is missing or blank.
    /// </summary>
    private static string? First(IConfiguration configuration, params string[] keys)
        => keys.Select(key => configuration[key]).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    private static void PrintStartup(AdapterOptions adapter, ECoSOptions ecos, bool connecting)
    {
        Console.WriteLine($"PelroVik ECoS Adapter {FoundationVersions.Application}");
        Console.WriteLine();
        Console.WriteLine($"Platform: {RuntimeInformation.OSDescription.Trim()} {RuntimeInformation.OSArchitecture}");
        Console.WriteLine($"Server:   {adapter.ServerGrpcUrl}");
        Console.WriteLine($"ECoS:     {ecos.Host}:{ecos.Port} TCP");
        Console.WriteLine();
        if (connecting) Console.WriteLine("Connecting...");
    }

    private static void PrintDiagnostics(AdapterOptions adapter, ECoSOptions ecos)
    {
        Console.WriteLine($"Runtime:        {RuntimeInformation.FrameworkDescription}");
        Console.WriteLine($"Process:        {RuntimeInformation.ProcessArchitecture}");
        Console.WriteLine($"Adapter:        {adapter.AdapterId}");
        Console.WriteLine($"TCP endpoint:   {ecos.Host}:{ecos.Port}");
        Console.WriteLine($"Timeouts:       connect {ecos.ConnectTimeoutMs} ms, command {ecos.CommandTimeoutMs} ms");
        Console.WriteLine($"Control policy: {ecos.ControlPolicy}, idle release {ecos.ControlIdleReleaseMs} ms");
    }

    /// <summary>
    /// In this raw string literal, the indentation up to the closing quotes is stripped from each
    /// line.
    /// </summary>
    private static void PrintHelp() => Console.WriteLine("""
        PelroVik ESU ECoS TCP/IP Adapter

        Usage: pelrovik-ecos-adapter [options]

          --server <url>          PelroVik adapter gRPC URL
          --ecos-host <host>      ECoS hostname or IP address
          --ecos-port <port>      ECoS PC-interface TCP port (default 15471)
          --adapter-id <uuid>     Persistent adapter UUID
          --display-name <name>   Adapter display name
          --config <path>         Additional JSON configuration file
          --test-connection       Query ECoS information/status and exit
          --diagnostics           Print platform/configuration diagnostics and exit
          --version               Print version and exit
          --help                  Show this help
        """);
}
