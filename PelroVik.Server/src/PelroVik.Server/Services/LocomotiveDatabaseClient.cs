/*
 * Typed HTTP client for the central locomotive database that builds query strings and validates
 * IDs and image keys before they enter a path. It sends every request through SendAsync, which
 * turns failures into ContentException values: 404 becomes Missing, a timeout 504, and other
 * non-success statuses or request errors 503. JSON endpoints go through GetJsonAsync, which also
 * maps unreadable JSON to 503. Image files and previews stream through DownloadPngAsync under a
 * byte limit that yields 413.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Domain;

namespace PelroVik.Server.Services;

/// <summary>
/// Connection settings for the client; the timeout defaults to 20 seconds.
/// </summary>
public sealed class LocomotiveDatabaseOptions
{
    public string BaseUrl { get; set; } = "https://locomotive-db.example";
    public int TimeoutSeconds { get; set; } = 20;
}

public sealed class LocomotiveDatabaseClient(HttpClient http)
{
    public async Task<LocomotiveDatabaseSearchDto> SearchAsync(string? query, IReadOnlyCollection<string> railwayCompanies, IReadOnlyCollection<string> countries, IReadOnlyCollection<string> vehicleTypes, int limit, CancellationToken ct)
    {
        // The limit is clamped to 1..100, so 0 becomes 1 and 500 becomes 100; a blank text query
        // is left out, otherwise it is trimmed and escaped.
        var parameters = new List<string> { $"limit={Math.Clamp(limit, 1, 100)}" };
        if (!string.IsNullOrWhiteSpace(query)) parameters.Add("q=" + Uri.EscapeDataString(query.Trim()));
        // Each filter value becomes its own repeated parameter, e.g. country=A&country=B.
        AddFilters(parameters, "railwayCompany", railwayCompanies);
        AddFilters(parameters, "country", countries);
        AddFilters(parameters, "vehicleType", vehicleTypes);
        return await GetJsonAsync<LocomotiveDatabaseSearchDto>("api/v1/images?" + string.Join('&', parameters), ct);
    }

    public Task<string[]> RailwayCompaniesAsync(CancellationToken ct)
        => GetJsonAsync<string[]>("api/v1/railway-companies", ct);

    public Task<string[]> CountriesAsync(CancellationToken ct)
        => GetJsonAsync<string[]>("api/v1/countries", ct);

    public Task<string[]> VehicleTypesAsync(CancellationToken ct)
        => GetJsonAsync<string[]>("api/v1/vehicle-types", ct);

    public async Task<LocomotiveDatabaseImageDto> FindAsync(string id, CancellationToken ct, string? imageKey = null)
    {
        var value = await GetJsonAsync<LocomotiveDatabaseImageDto>(WithImageKey("api/v1/images/" + Uri.EscapeDataString(ValidateId(id)), imageKey), ct);
        // The response must echo the requested id exactly and carry a 64-character hex SHA-256.
        // When a key was given, it must also carry the same normalized image key; anything else is
        // reported as unavailable.
        if (!string.Equals(value.Id, id, StringComparison.Ordinal) || value.ImageSha256.Length != 64 || value.ImageSha256.Any(character => !Uri.IsHexDigit(character)) || (imageKey is not null && value.ImageKey != ValidateImageKey(imageKey))) throw Unavailable();
        return value;
    }

    public async Task<byte[]> DownloadAsync(string id, long maximumBytes, CancellationToken ct, string? imageSha256 = null, string? imageKey = null)
    {
        var path = "api/v1/images/" + Uri.EscapeDataString(ValidateId(id)) + "/file";
        // Only a 64-character hash adds a version parameter, built from its first 16 characters.
        if (imageSha256 is { Length: 64 }) path += "?v=" + Uri.EscapeDataString(imageSha256[..16]);
        return await DownloadPngAsync(WithImageKey(path, imageKey), maximumBytes, ct);
    }

    public Task<byte[]> DownloadPreviewAsync(string id, long maximumBytes, CancellationToken ct, string? imageVersion = null, string? imageKey = null)
    {
        var path = "api/v1/images/" + Uri.EscapeDataString(ValidateId(id)) + "/preview";
        // Previews accept a 16- or 64-character version whose first 16 characters are hex, and
        // send just those 16.
        if (imageVersion is { Length: 16 or 64 } && imageVersion.Take(16).All(Uri.IsHexDigit)) path += "?v=" + Uri.EscapeDataString(imageVersion[..16]);
        return DownloadPngAsync(WithImageKey(path, imageKey), maximumBytes, ct);
    }

    /// <summary>
    /// Joins with &amp; when a version parameter is already present, giving e.g.
    /// ...?v=x&amp;imageKey=y.
    /// </summary>
    private static string WithImageKey(string path, string? imageKey) => imageKey is null ? path : path + (path.Contains('?') ? "&" : "?") + "imageKey=" + Uri.EscapeDataString(ValidateImageKey(imageKey));
    private static string ValidateImageKey(string imageKey)
    {
        // Keys are trimmed and lower-cased before checking, so " AB-1 " is sent as "ab-1"; only 1
        // to 40 ASCII letters, digits or hyphens pass.
        imageKey = imageKey.Trim().ToLowerInvariant();
        if (imageKey.Length is < 1 or > 40 || imageKey.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-')) throw new ContentValidationException("Invalid LokDB image key.");
        return imageKey;
    }

    private async Task<byte[]> DownloadPngAsync(string path, long maximumBytes, CancellationToken ct)
    {
        // ResponseHeadersRead lets the body be streamed and stopped at the limit instead of being
        // buffered whole first.
        using var response = await SendAsync(path, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.Content.Headers.ContentType?.MediaType != "image/png") throw Unavailable();
        // A declared Content-Length above the limit fails before reading; the loop still counts
        // bytes because the header may be absent.
        if (response.Content.Headers.ContentLength is > 0 and var length && length > maximumBytes) throw new ContentException(413, "media_too_large", "The LokDB image exceeds the local image limit.");
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) != 0)
        {
            // Checking before each write keeps the output at or below maximumBytes, e.g. with a
            // limit of 100,000 a 65,536-byte chunk arriving after 40,000 bytes is rejected.
            if (output.Length + read > maximumBytes) throw new ContentException(413, "media_too_large", "The LokDB image exceeds the local image limit.");
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
        }
        // An empty body is treated as unavailable rather than as an image.
        if (output.Length == 0) throw Unavailable();
        return output.ToArray();
    }

    private async Task<T> GetJsonAsync<T>(string path, CancellationToken ct)
    {
        using var response = await SendAsync(path, HttpCompletionOption.ResponseContentRead, ct);
        try
        {
            // A JSON null body and malformed JSON both surface as 503.
            return await response.Content.ReadFromJsonAsync<T>(ct) ?? throw Unavailable();
        }
        catch (JsonException) { throw Unavailable(); }
    }

    private async Task<HttpResponseMessage> SendAsync(string path, HttpCompletionOption completion, CancellationToken ct)
    {
        try
        {
            var response = await http.GetAsync(path, completion, ct);
            // The response is disposed before throwing, since callers only dispose the response
            // that is returned.
            if (response.StatusCode == HttpStatusCode.NotFound) { response.Dispose(); throw ContentException.Missing(); }
            if (!response.IsSuccessStatusCode) { response.Dispose(); throw Unavailable(); }
            return response;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation the caller did not request is treated as the HttpClient timeout and
            // reported as 504; caller cancellation propagates unchanged.
            throw new ContentException(504, "lokdb_timeout", "The central locomotive database did not respond in time.");
        }
        catch (HttpRequestException) { throw Unavailable(); }
    }

    private static string ValidateId(string id)
    {
        // IDs are trimmed and must then be 1 to 120 ASCII letters, digits or hyphens before being
        // escaped into the path.
        id = id.Trim();
        if (id.Length is < 1 or > 120 || id.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-')) throw new ContentValidationException("Invalid LokDB image ID.");
        return id;
    }

    private static void AddFilters(List<string> parameters, string name, IEnumerable<string> values)
    {
        // A null collection counts as empty. Blank values are dropped, the rest are trimmed,
        // case-insensitive duplicates keep the first, and at most 50 are sent, so ["DB", " db ",
        // ""] yields a single DB.
        foreach (var value in (values ?? []).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(50))
            parameters.Add(name + "=" + Uri.EscapeDataString(value));
    }

    /// <summary>
    /// Shared 503 error carrying the lokdb_unavailable code.
    /// </summary>
    private static ContentException Unavailable() => new(503, "lokdb_unavailable", "The central locomotive database is unavailable.");
}
