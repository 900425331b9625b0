/*
 * Turns gateway arguments into flags, an optional JSON config path and configuration key=value
 * pairs, stopping at the first error it finds; Main checks Error before any flag.
 */
using System.Diagnostics;

namespace PelroVik.Adapter.Z21Gateway;

public sealed record Z21GatewayCommandLine(
    bool Help,
    bool Version,
    bool Diagnostics,
    string? Config,
    IReadOnlyList<string> ConfigurationArguments,
    string? Error)
{
    public static Z21GatewayCommandLine Parse(string[] args)
    {
        var configurationArguments = new List<string>();
        string? config = null;
        string? error = null;
        bool help = false, version = false, diagnostics = false;

        for (var index = 0; index < args.Length; index++)
        {
            var argument = args[index];
            if (argument is "--help" or "-h") help = true;
            else if (argument == "--version") version = true;
            else if (argument == "--diagnostics") diagnostics = true;
            else if (argument is "--server" or "--listen-address" or "--port" or "--adapter-id" or "--display-name" or "--config")
            {
                // A value option at the end of the arguments sets an error and stops parsing.
                if (++index >= args.Length)
                {
                    error = $"Missing value for {argument}.";
                    break;
                }
                if (argument == "--config")
                {
                    // The config path is kept aside rather than turned into a configuration pair.
                    config = args[index];
                    continue;
                }
                var key = argument switch
                {
                    "--server" => "Server:GrpcUrl",
                    "--listen-address" => "Z21Gateway:ListenAddress",
                    "--port" => "Z21Gateway:Port",
                    "--adapter-id" => "Adapter:Id",
                    "--display-name" => "Adapter:DisplayName",
                    _ => throw new UnreachableException(),
                };
                // For example, --port 21106 becomes Z21Gateway:Port=21106. Repeating an option
                // adds another pair, and the later one wins once the pairs are loaded as
                // configuration.
                configurationArguments.Add($"{key}={args[index]}");
            }
            else
            {
                // Flags read before the unknown argument stay set, but Main exits on Error first.
                error = $"Unknown argument: {argument}";
                break;
            }
        }

        return new Z21GatewayCommandLine(help, version, diagnostics, config, configurationArguments, error);
    }
}
