/*
 * Runs the LocoNet adapter's Main with chosen arguments and checks the exit code and console text.
 * Help, version, a missing value and an unknown argument each return at once, and diagnostics
 * prints the serial settings.
 */
using PelroVik.Adapter.LocoNet;
using PelroVik.Contracts;

namespace PelroVik.Adapter.LocoNet.Tests;

// Runs the program's own entry point in-process; Console is redirected, so these run one after another.
public class LocoNetProgramTests
{
    /// <summary>
    /// Swaps both Console.Out and Console.Error for one StringWriter and restores the originals in
    /// finally, even when Main throws.
    /// </summary>
    private static async Task<(int Code, string Output)> Run(params string[] args)
    {
        var output = new StringWriter();
        var (standard, error) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try { return (await LocoNetProgram.Main(args), output.ToString()); }
        finally { Console.SetOut(standard); Console.SetError(error); }
    }

    [Theory]
    [InlineData("--help", 0, "--list-ports")]
    [InlineData("--version", 0, null)]
    [InlineData("--baud-rate", 2, "Missing value for --baud-rate.")]
    [InlineData("--bogus", 2, "Unknown argument: --bogus")]
    public async Task CommandLineAnswersAndExits(string argument, int code, string? text)
    {
        var (exit, output) = await Run(argument);
        Assert.Equal(code, exit);
        // A null text marks the version case, where the application version must appear in the
        // output.
        Assert.Contains(text ?? FoundationVersions.Application, output);
    }

    [Fact]
    public async Task DiagnosticsPrintsTheSerialSettingsWithoutOpeningThePort()
    {
        var (exit, output) = await Run("--diagnostics", "--serial-port", "/dev/ttyUSB9", "--baud-rate", "57600");

        Assert.Equal(0, exit);
        Assert.Contains("/dev/ttyUSB9 @ 57600", output);
        Assert.Contains("8N1, RequestToSend", output);
        // The absence of "Connected" shows that the run printed its settings without making a
        // connection.
        Assert.DoesNotContain("Connected", output);
    }
}
