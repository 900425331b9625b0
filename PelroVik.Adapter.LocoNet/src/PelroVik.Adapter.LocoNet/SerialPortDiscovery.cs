using System.IO.Ports;

namespace PelroVik.Adapter.LocoNet;

public sealed record SerialPortEntry(string Name, string? Description);

/// <summary>
/// Lists the serial ports of this machine for --list-ports; on Linux a USB adapter's product name is read from sysfs.
/// </summary>
public static class SerialPortDiscovery
{
    /// <summary>
    /// Ordinal sort, so COM10 lists before COM2.
    /// </summary>
    public static IReadOnlyList<SerialPortEntry> List() =>
        [.. SerialPort.GetPortNames().Order(StringComparer.Ordinal).Select(name => new SerialPortEntry(name, Describe(name)))];

    private static string? Describe(string name)
    {
        if (!OperatingSystem.IsLinux()) return null;
        // GetFileName drops the directory, so /dev/ttyUSB0 maps to /sys/class/tty/ttyUSB0/device.
        var device = Path.Combine("/sys/class/tty", Path.GetFileName(name), "device");
        // The product file is looked for one level up, then two. The first found wins; otherwise
        // there is no description.
        foreach (var candidate in new[] { "../product", "../../product" })
        {
            var path = Path.Combine(device, candidate);
            if (File.Exists(path)) return File.ReadAllText(path).Trim();
        }
        return null;
    }
}
