/*
 * Turns command-line arguments into flags, an optional config file path and "key=value"
 * configuration overrides, stopping at the first bad argument and recording an error message
 * instead of throwing.
 */
using System.Diagnostics;

namespace PelroVik.Adapter.LocoNet;

public sealed record LocoNetCommandLine(
	bool Help,
	bool Version,
	bool ListPorts,
	bool Diagnostics,
	string? Config,
	IReadOnlyList<string> ConfigurationArguments,
	string? Error)
{
	/// <summary>
	/// Flags may repeat harmlessly, and each value option consumes the argument after it.
	/// </summary>
	public static LocoNetCommandLine Parse(string[] args)
	{
		List<string> configurationArguments = [];
		string? configPath = null;
		string? error = null;
		var help = false;
		var version = false;
		var listPorts = false;
		var diagnostics = false;

		for (var index = 0; index < args.Length; index++)
		{
			var argument = args[index];
			if (argument is "--help" or "-h")
			{
				help = true;
			}
			else if (argument is "--version")
			{
				version = true;
			}
			else if (argument is "--list-ports")
			{
				listPorts = true;
			}
			else if (argument is "--diagnostics")
			{
				diagnostics = true;
			}
			else if (argument is "--server" or "--serial-port" or "--baud-rate" or "--adapter-id" or "--display-name")
			{
				// If no value follows, parsing ends with an error but keeps the overrides gathered
				// so far.
				if (++index >= args.Length)
				{
					error = $"Missing value for {argument}.";
					break;
				}

				var value = args[index];
				string key = argument switch
				{
					"--server" => "Server:GrpcUrl",
					"--serial-port" => "LocoNet:SerialPort",
					"--baud-rate" => "LocoNet:BaudRate",
					"--adapter-id" => "Adapter:Id",
					"--display-name" => "Adapter:DisplayName",
					_ => throw new UnreachableException()
				};

				// Example: "--baud-rate 57600" adds "LocoNet:BaudRate=57600"; a repeated option
				// adds a second entry.
				configurationArguments.Add($"{key}={value}");
			}
			else if (argument is "--config")
			{
				if (++index >= args.Length)
				{
					error = "Missing value for --config.";
					break;
				}

				// A repeated --config overwrites the earlier path.
				configPath = args[index];
			}
			else
			{
				error = $"Unknown argument: {argument}";
				break;
			}
		}

		return new LocoNetCommandLine(help, version, listPorts, diagnostics, configPath, configurationArguments, error);
	}
}
