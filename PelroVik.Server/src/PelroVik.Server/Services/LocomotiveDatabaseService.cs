/*
 * Sits between the catalogue client and RollingStockService. Search results are rewritten so that
 * every image URL points at this server's preview route. Import and refresh both follow the same
 * path: look up the catalogue entry, download it within LocomotiveImageMaxBytes, check its SHA-256
 * against the reported hash, and store it as a PNG that records the catalogue id, hash, update
 * time and image key.
 */
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Domain;
using PelroVik.Server.Media;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;

namespace PelroVik.Server.Services;

public sealed class LocomotiveDatabaseService(LocomotiveDatabaseClient client, RollingStockService rollingStock, IOptions<MediaOptions> mediaOptions)
{
    public async Task<LocomotiveDatabaseSearchDto> SearchAsync(string? query, IReadOnlyCollection<string> companies, IReadOnlyCollection<string> countries, IReadOnlyCollection<string> vehicleTypes, int limit, CancellationToken ct)
    {
        var result = await client.SearchAsync(query, companies, countries, vehicleTypes, limit, ct);
        // Each item and each entry in its Images list gets the same proxied URL for both ImageUrl
        // and PreviewImageUrl. A null Images list stays null.
        return result with { Items = result.Items.Select(value =>
        {
            var url = PreviewUrl(value.Id, value.ImageKey, value.ImageSha256);
            return value with { ImageUrl = url, PreviewImageUrl = url, Images = value.Images?.Select(picture => picture with { ImageUrl = PreviewUrl(value.Id, picture.Key, picture.ImageSha256), PreviewImageUrl = PreviewUrl(value.Id, picture.Key, picture.ImageSha256) }).ToArray() };
        }).ToArray() };
    }

    public Task<string[]> RailwayCompaniesAsync(CancellationToken ct) => client.RailwayCompaniesAsync(ct);
    public Task<string[]> CountriesAsync(CancellationToken ct) => client.CountriesAsync(ct);
    public Task<string[]> VehicleTypesAsync(CancellationToken ct) => client.VehicleTypesAsync(ct);

    /// <summary>
    /// v is the first 16 characters of the hash, so the hash must be at least 16 characters long.
    /// imageKey must not be null, because Uri.EscapeDataString throws on null.
    /// </summary>
    private static string PreviewUrl(string id, string? imageKey, string hash) => $"/api/v1/locomotive-database/images/{Uri.EscapeDataString(id)}/preview?v={hash[..16]}&imageKey={Uri.EscapeDataString(imageKey!)}";

    public Task<byte[]> PreviewAsync(string id, string imageVersion, CancellationToken ct, string? imageKey = null) => client.DownloadPreviewAsync(id, mediaOptions.Value.LocomotiveImageMaxBytes, ct, imageVersion, imageKey);

    /// <summary>
    /// Passes true as the flag where RefreshAsync passes false.
    /// </summary>
    public async Task<LocomotiveImage> ImportAsync(Guid locomotiveId, string databaseId, CancellationToken ct, string? imageKey = null)
    {
        var remote = await client.FindAsync(databaseId, ct, imageKey);
        // The reported hash and key are sent with the download so that the client requests that
        // exact version.
        var bytes = await client.DownloadAsync(remote.Id, mediaOptions.Value.LocomotiveImageMaxBytes, ct, remote.ImageSha256, remote.ImageKey);
        // The check runs before anything is stored, so a mismatched download never reaches
        // RollingStockService.
        VerifyHash(bytes, remote.ImageSha256);
        await using var stream = new MemoryStream(bytes, false);
        return await rollingStock.ImportExternalImageAsync(locomotiveId, stream, bytes.Length, "image/png", $"lokdb-{remote.Id}.png", new(remote.Id, remote.ImageSha256, remote.UpdatedAtUtc, remote.ImageKey), true, ct);
    }

    public async Task<LocomotiveImage> RefreshAsync(Guid locomotiveId, Guid imageId, CancellationToken ct)
    {
        var list = await rollingStock.ListImagesAsync(locomotiveId, ct);
        // The image must belong to this locomotive; otherwise the Missing error is thrown.
        var current = list.SingleOrDefault(value => value.Id == imageId) ?? throw ContentException.Missing();
        // Images that have no catalogue reference cannot be refreshed and give a 409.
        var databaseId = current.ExternalReference?.DatabaseId ?? throw new ContentException(409, "not_lokdb_image", "Only images assigned from LokDB can be refreshed.");
        var remote = await client.FindAsync(databaseId, ct, current.ExternalReference!.ImageKey);
        // When the stored hash equals the catalogue hash, the existing image is returned without
        // any download or write.
        if (current.ExternalReference.ImageSha256 == remote.ImageSha256) return current;
        var bytes = await client.DownloadAsync(remote.Id, mediaOptions.Value.LocomotiveImageMaxBytes, ct, remote.ImageSha256, remote.ImageKey);
        VerifyHash(bytes, remote.ImageSha256);
        await using var stream = new MemoryStream(bytes, false);
        return await rollingStock.ImportExternalImageAsync(locomotiveId, stream, bytes.Length, "image/png", $"lokdb-{remote.Id}.png", new(remote.Id, remote.ImageSha256, remote.UpdatedAtUtc, remote.ImageKey), false, ct);
    }

    private static void VerifyHash(byte[] bytes, string expected)
    {
        // Recomputes the hash, encodes it as hex, then decodes both sides to raw bytes for
        // comparison. An expected value that is not valid hex throws FormatException.
        var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var left = Convert.FromHexString(hash);
        var right = Convert.FromHexString(expected);
        // FixedTimeEquals returns false when the lengths differ, so a short or long expected hash
        // also produces the 502.
        if (!CryptographicOperations.FixedTimeEquals(left, right)) throw new ContentException(502, "lokdb_changed", "The LokDB image changed while it was being downloaded. Try again.");
    }
}
