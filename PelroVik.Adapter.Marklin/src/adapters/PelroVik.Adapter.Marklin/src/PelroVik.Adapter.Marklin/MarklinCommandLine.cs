/*
 * Turns command-line arguments into boolean flags, an optional config file path, and a list of
 * "Key=Value" configuration strings. One pass over the arguments: flags set booleans, and value
 * options consume the following argument. The first unknown option or missing value stops the pass
 * and sets Error, while everything gathered before it is still returned.
 */
namespace PelroVik.Adapter.Marklin;

using System.Diagnostics;

/// <summary>
/// Error is null when parsing finished without a problem.
/// </summary>
public sealed record MarklinCommandLine(
    bool Help,
    bool Version,
    bool TestConnection,
    bool Diagnostics,
    string? Config,
    IReadOnlyList<string> ConfigurationArguments,
    string? Error)
{
    /// <summary>
    /// Repeated flags are harmless. A later --config value replaces an earlier one.
    /// </summary>
    public static MarklinCommandLine Parse(string[] args)
    {
        var configurationArguments = new List<string>();
        var config = default(string?);
        var error = default(string?);
        bool help = false, version = false, testConnection = false, diagnostics = false;

        for (var index = 0; index < args.Length; index++)
        {
            var argument = args[index];

            if (argument is "--help" or "-h")
            {
                help = true;
                continue;
            }

            if (argument == "--version")
            {
                version = true;
                continue;
            }

            if (argument == "--test-connection")
            {
                testConnection = true;
                continue;
            }

            if (argument == "--diagnostics")
            {
                diagnostics = true;
                continue;
            }

            if (argument is "--server" or "--config" or "--station-host" or "--receive-port" or
                "--display-name" or "--transport" or "--send-port" or "--local-bind" or "--adapter-id")
            {
                // The pre-increment moves onto the value slot. For ["--server"], index becomes 1,
                // which is not less than the length of 1, so an error is set. The value is taken
                // unchecked, so "--server --help" stores "--help" as the URL.
                if (++index >= args.Length)
                {
                    error = "Missing value for " + argument + ".";
                    break;
                }

                var value = args[index];

                if (argument == "--config")
                {
                    config = value;
                    continue;
                }

                // The default arm cannot run, because --config was handled above and the outer
                // test admits only the listed names.
                var key = argument switch
                {
                    "--server" => "Server:GrpcUrl",
                    "--station-host" => "Marklin:Host",
                    "--transport" => "Marklin:Transport",
                    "--send-port" => "Marklin:SendPort",
                    "--receive-port" => "Marklin:ReceivePort",
                    "--local-bind" => "Marklin:LocalBindAddress",
                    "--adapter-id" => "Adapter:Id",
                    "--display-name" => "Adapter:DisplayName",
                    _ => throw new UnreachableException(),
                };

                // For example, "--adapter-id a1" becomes "Adapter:Id=a1". Repeated options are all
                // kept, in order.
                configurationArguments.Add($"{key}={value}");
                continue;
            }

            // Breaking here leaves the remaining arguments unread.
            error = "Unknown argument: " + argument;
            break;
        }

        return new MarklinCommandLine(
            help,
            version,
            testConnection,
            diagnostics,
            config,
            configurationArguments,
            error);
    }
}
