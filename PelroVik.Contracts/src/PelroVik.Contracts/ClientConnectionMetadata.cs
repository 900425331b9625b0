/*
 * Describes a connecting client and turns that description into the control hub address, carrying
 * the non-blank fields as escaped query parameters.
 */
namespace PelroVik.Contracts;

public sealed record ClientConnectionMetadata(
    string Version,
    string? Name = null,
    string? Platform = null,
    string? PlatformVersion = null,
    string? Device = null,
    string? Architecture = null)
{
    public Uri ControlHubUri(Uri baseAddress)
    {
        var values = new[]
        {
            new KeyValuePair<string, string?>("clientVersion", Version),
            new KeyValuePair<string, string?>("clientName", Name),
            new KeyValuePair<string, string?>("clientPlatform", Platform),
            new KeyValuePair<string, string?>("clientPlatformVersion", PlatformVersion),
            new KeyValuePair<string, string?>("clientDevice", Device),
            new KeyValuePair<string, string?>("clientArchitecture", Architecture),
        };

        // Relative "hubs/control" resolves against baseAddress, so a base without a trailing slash
        // drops its last path segment; version "1.0" and platform "Windows" give
        // ?clientVersion=1.0&clientPlatform=Windows, and blank fields are omitted.
        return new UriBuilder(new Uri(baseAddress, "hubs/control"))
        {
            Query = string.Join(
                '&',
                values
                    .Where(value => !string.IsNullOrWhiteSpace(value.Value))
                    .Select(value => $"{Uri.EscapeDataString(value.Key)}={Uri.EscapeDataString(value.Value!)}")),
        }.Uri;
    }
}
