/*
 * Parses the Z21 adapter's arguments into switches, an optional config path and "Key=value"
 * configuration arguments. An unknown argument, or a value option with nothing after it, stops the
 * loop at once. Results read before that point are kept and returned together with the Error text.
 */
using System.Diagnostics;

namespace PelroVik.Adapter.Z21;

public sealed record Z21CommandLine(
    bool Help,
    bool Version,
    bool TestConnection,
    bool Diagnostics,
    string? Config,
    IReadOnlyList<string> ConfigurationArguments,
    string? Error)
{
    public static Z21CommandLine Parse(string[] args)
    {
        var configurationArguments = new List<string>();
        string? config = null;
        string? error = null;
        bool help = false, version = false, testConnection = false, diagnostics = false;

        for (var index = 0; index < args.Length; index++)
        {
            var argument = args[index];
            // Each switch is a separate test, so repeating a switch just sets the same flag again.
            if (argument is "--help" or "-h") help = true;
            else if (argument == "--version") version = true;
            else if (argument == "--test-connection") testConnection = true;
            else if (argument == "--diagnostics") diagnostics = true;
            else if (argument is "--server" or "--z21-host" or "--z21-port" or "--adapter-id" or "--display-name" or "--config")
            {
                // The pre-increment consumes the value. For ["--z21-port"], index becomes 1, equal
                // to the length, giving "Missing value for --z21-port.".
                if (++index >= args.Length)
                {
                    error = $"Missing value for {argument}.";
                    break;
                }
                // The config path is kept apart and is not added to the configuration arguments.
                if (argument == "--config")
                {
                    config = args[index];
                    continue;
                }
                // "--z21-host station" yields "Z21:Host=station". The discard arm cannot be hit,
                // because the enclosing condition lists the same options.
                var key = argument switch
                {
                    "--server" => "Server:GrpcUrl",
                    "--z21-host" => "Z21:Host",
                    "--z21-port" => "Z21:Port",
                    "--adapter-id" => "Adapter:Id",
                    "--display-name" => "Adapter:DisplayName",
                    _ => throw new UnreachableException(),
                };
                configurationArguments.Add($"{key}={args[index]}");
            }
            else
            {
                // Anything else, including a stray value with no option before it, stops parsing.
                // Arguments after it are not read.
                error = $"Unknown argument: {argument}";
                break;
            }
        }

        return new Z21CommandLine(help, version, testConnection, diagnostics, config, configurationArguments, error);
    }
}
