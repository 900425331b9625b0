/*
 * Turns the ECoS adapter's arguments into switches, an optional config file path and "Key=value"
 * configuration arguments, reading them left to right. The first unknown argument or missing value
 * stops parsing. The record then carries the values read so far together with the Error text.
 */
using System.Diagnostics;

namespace PelroVik.Adapter.ECoS;

/// <summary>Parsed ECoS adapter command line; value options become configuration arguments.</summary>
public sealed record ECoSCommandLine(
    bool Help,
    bool Version,
    bool TestConnection,
    bool Diagnostics,
    string? Config,
    IReadOnlyList<string> ConfigurationArguments,
    string? Error)
{
    /// <summary>Parses the options listed by the adapter's help text.</summary>
    public static ECoSCommandLine Parse(string[] args)
    {
        List<string> configurationArguments = [];
        string? config = null, error = null;
        bool help = false, version = false, testConnection = false, diagnostics = false;
        for (int index = 0; index < args.Length; index++)
        {
            string argument = args[index];
            // The flag cases use continue to move to the next argument. A break only leaves the
            // switch, and the break after the switch then leaves the loop.
            switch (argument)
            {
                case "--help" or "-h": help = true; continue;
                case "--version": version = true; continue;
                case "--test-connection": testConnection = true; continue;
                case "--diagnostics": diagnostics = true; continue;
                case "--server" or "--ecos-host" or "--ecos-port" or "--adapter-id" or "--display-name" or "--config":
                    // The increment consumes the value argument. For ["--ecos-port"], index
                    // becomes 1, equal to the length, so the error is "Missing value for
                    // --ecos-port.".
                    if (++index >= args.Length)
                    {
                        error = $"Missing value for {argument}.";
                        break;
                    }
                    // The config path is kept apart and is not added to the configuration
                    // arguments.
                    if (argument == "--config")
                    {
                        config = args[index];
                        continue;
                    }
                    // Option names map to colon-separated configuration keys, so "--ecos-port
                    // 15471" adds "ECoS:Port=15471". The discard arm cannot be hit, because the
                    // case label lists the same options.
                    string key = argument switch
                    {
                        "--server" => "Server:GrpcUrl",
                        "--ecos-host" => "ECoS:Host",
                        "--ecos-port" => "ECoS:Port",
                        "--adapter-id" => "Adapter:Id",
                        "--display-name" => "Adapter:DisplayName",
                        _ => throw new UnreachableException(),
                    };
                    // Values are not checked here, and a repeated option adds another entry in
                    // argument order.
                    configurationArguments.Add($"{key}={args[index]}");
                    continue;
                default:
                    // Any other argument, including a stray value with no option before it, stops
                    // parsing here.
                    error = $"Unknown argument: {argument}";
                    break;
            }
            break;
        }
        return new ECoSCommandLine(help, version, testConnection, diagnostics, config, configurationArguments, error);
    }
}
