/*
 * Maps a feedback module and port to a source module and port. "native" passes them through
 * unchanged, while the LocoNet modes fold them onto the "loconet" module with ports 1 to 4096.
 */
using System.Globalization;

namespace PelroVik;

internal static class FeedbackAddress
{
    public static bool TryResolve(string module, int port, string addressing, out string sourceModule, out int sourcePort)
    {
        sourceModule = module; sourcePort = port;
        if (string.IsNullOrWhiteSpace(module) || module.Length > 120 || port < 0) return false;
        if (addressing == "native") return true;
        if (addressing == "loconet-address")
        {
            sourceModule = "loconet";
            return port >= 1 && port <= 4096;
        }

        var size = addressing switch { "loconet-8" => 8, "loconet-16" => 16, _ => 0 };
        if (size == 0 || !int.TryParse(module, NumberStyles.None, CultureInfo.InvariantCulture, out var loconetModule)
            || loconetModule < 1 || loconetModule > 4096 / size || port < 1 || port > size) return false;
        sourceModule = "loconet";
        // For example, loconet-16 with module "2" and port 3 gives (2-1)*16+3 = 19. The module
        // bound checked above keeps the result at or below 4096.
        sourcePort = (loconetModule - 1) * size + port;
        return true;
    }
}
