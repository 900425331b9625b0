/*
 * Holds an optional server URL and profile name, both nullable.
 */
namespace PelroVik.Server.Services;

public sealed class MobileRegistrationOptions
{
    public string? ServerUrl { get; set; }
    public string? ProfileName { get; set; }
}
