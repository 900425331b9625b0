/*
 * Runs the virtual Z21 gateway process: parses the command line, builds a generic host, prints a
 * banner, then either prints diagnostics and exits or runs the host until shutdown. Exit code 2
 * marks a usage error and 0 every other return. CreateHost layers a JSON file, PELROVIK__
 * environment variables and command-line pairs over the default sources, and binds adapter and
 * gateway options. It wires one Z21GatewayRuntime and one Z21LanServer behind several service
 * types.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelroVik.Adapter.Core;
using PelroVik.Contracts;

namespace PelroVik.Adapter.Z21Gateway;

/// <summary>Composition root for the virtual Z21: a Z21 LAN server whose clients drive the PelroVik server.</summary>
public static class Z21GatewayProgram
{
    public static async Task<int> Main(string[] args)
    {
        var command = Z21GatewayCommandLine.Parse(args);
        // Parse errors go to standard error with help after them, before any host is built.
        if (command.Error is not null) { Console.Error.WriteLine(command.Error); PrintHelp(); return 2; }
        if (command.Help) { PrintHelp(); return 0; }
        if (command.Version) { Console.WriteLine(FoundationVersions.Application); return 0; }

        using var host = CreateHost(command);
        // Outside diagnostics mode, reading Value runs the registered validation, so adapter
        // options failing IsValid throw here, before the banner.
        var adapter = host.Services.GetRequiredService<IOptions<AdapterOptions>>().Value;
        var gateway = host.Services.GetRequiredService<IOptions<Z21GatewayOptions>>().Value;
        // The banner prints in diagnostics mode too, ahead of the diagnostics lines.
        PrintStartup(adapter, gateway);
        if (command.Diagnostics) { PrintDiagnostics(adapter, gateway); return 0; }
        await host.RunAsync();
        return 0;
    }

    /// <summary>Builds the gateway host: the LAN server, the runtime it feeds and the adapter worker that links it to the server.</summary>
    public static IHost CreateHost(Z21GatewayCommandLine command)
    {
        var builder = Host.CreateApplicationBuilder(command.ConfigurationArguments.ToArray());
        // The JSON file must exist and reloads on change. The command-line pairs are added last,
        // so they override it and the environment variables.
        if (command.Config is not null) builder.Configuration.AddJsonFile(Path.GetFullPath(command.Config), false, true);
        builder.Configuration.AddEnvironmentVariables("PELROVIK__");
        builder.Configuration.AddCommandLine(command.ConfigurationArguments.ToArray());
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(static options => { options.TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff zzz "; options.SingleLine = true; });

        builder.Services.AddSingleton(TimeProvider.System);
        var adapterOptions = builder.Services.AddOptions<AdapterOptions>().Configure(options => ConfigureAdapter(builder.Configuration, options));
        // Adapter options are validated except in diagnostics mode. Gateway options have no
        // validation registered, so bound values are used as given.
        if (!command.Diagnostics)
            adapterOptions.Validate(options => options.IsValid(), "Configure PelroVik:Adapter:Id and PelroVik:Server:GrpcUrl.").ValidateOnStart();
        builder.Services.AddOptions<Z21GatewayOptions>().Configure(options => ConfigureGateway(builder.Configuration, options));
        // The identity is a fixed instance with fixed capabilities and does not depend on
        // configuration.
        builder.Services.AddSingleton(new AdapterIdentity("z21-gateway", FoundationVersions.Application,
            new AdapterCapabilities(true, true, false, true, 1, 1, 1, false, 1, EmergencyStop: true)));
        builder.Services.AddSingleton<Z21GatewayRuntime>();
        // All three handler interfaces resolve to the single Z21GatewayRuntime through these
        // factories.
        builder.Services.AddSingleton<IAdapterCommandHandler>(provider => provider.GetRequiredService<Z21GatewayRuntime>());
        builder.Services.AddSingleton<IAdapterAccessoryCommandHandler>(provider => provider.GetRequiredService<Z21GatewayRuntime>());
        builder.Services.AddSingleton<IAdapterSystemCommandHandler>(provider => provider.GetRequiredService<Z21GatewayRuntime>());
        builder.Services.AddSingleton<Z21LanServer>();
        // The LAN server is a singleton that is also run as a hosted service. It starts before
        // AdapterWorker and stops after it.
        builder.Services.AddHostedService(provider => provider.GetRequiredService<Z21LanServer>());
        builder.Services.AddHostedService<AdapterWorker>();
        return builder.Build();
    }

    private static void ConfigureAdapter(IConfiguration configuration, AdapterOptions value)
    {
        value.ServerGrpcUrl = First(configuration, "Server:GrpcUrl", "PelroVik:Server:GrpcUrl", "Adapter:ServerGrpcUrl") ?? value.ServerGrpcUrl;
        value.DisplayName = First(configuration, "Adapter:DisplayName", "PelroVik:Adapter:DisplayName") ?? "Z21 LAN Gateway";
        // Only the first non-blank id key is parsed. An unparsable value leaves AdapterId
        // unchanged even if a later key holds a valid GUID.
        if (Guid.TryParse(First(configuration, "Adapter:Id", "PelroVik:Adapter:Id", "Adapter:AdapterId"), out var id)) value.AdapterId = id;
    }

    private static void ConfigureGateway(IConfiguration configuration, Z21GatewayOptions value)
    {
        configuration.GetSection("PelroVik:Z21Gateway").Bind(value);
        // Keys under Z21Gateway overwrite those under PelroVik:Z21Gateway because that section
        // binds second.
        configuration.GetSection("Z21Gateway").Bind(value);
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, or null when none is.
    /// </summary>
    private static string? First(IConfiguration configuration, params string[] keys)
        => keys.Select(key => configuration[key]).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    private static void PrintStartup(AdapterOptions adapter, Z21GatewayOptions gateway)
    {
        Console.WriteLine($"PelroVik Z21 LAN Gateway {FoundationVersions.Application}");
        Console.WriteLine();
        Console.WriteLine($"Platform: {RuntimeInformation.OSDescription.Trim()} {RuntimeInformation.OSArchitecture}");
        Console.WriteLine($"Server:   {adapter.ServerGrpcUrl}");
        Console.WriteLine($"Listen:   {gateway.ListenAddress}:{gateway.Port} UDP");
        Console.WriteLine();
    }

    private static void PrintDiagnostics(AdapterOptions adapter, Z21GatewayOptions gateway)
    {
        Console.WriteLine($"Runtime:  {RuntimeInformation.FrameworkDescription}");
        Console.WriteLine($"Process:  {RuntimeInformation.ProcessArchitecture}");
        Console.WriteLine($"Adapter:  {adapter.AdapterId}");
        // Values are printed as bound from configuration, without range checks.
        Console.WriteLine($"Clients:  at most {gateway.MaxClients}, timeout {gateway.ClientTimeoutSeconds} s, {gateway.MaxSubscribedLocomotivesPerClient} locomotives each");
        Console.WriteLine($"Serial:   {gateway.SerialNumber}");
    }

    private static void PrintHelp() => Console.WriteLine("""
        PelroVik Z21 LAN Gateway (a virtual Z21 for Z21 LAN apps)

        Usage: pelrovik-z21-gateway [options]

          --server <url>             PelroVik adapter gRPC URL
          --listen-address <ip>      Local IPv4 address to listen on (default 0.0.0.0)
          --port <port>              Z21 LAN UDP port (default 21105)
          --adapter-id <uuid>        Persistent adapter UUID
          --display-name <name>      Adapter display name
          --config <path>            Additional JSON configuration file
          --diagnostics              Print platform/configuration diagnostics and exit
          --version                  Print version and exit
          --help                     Show this help
        """);
}
