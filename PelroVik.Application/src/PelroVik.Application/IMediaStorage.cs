/*
 * Stores uploaded media, optionally as an icon, and later deletes it or opens it by storage key,
 * optionally as a thumbnail.
 */
using PelroVik.Domain;

namespace PelroVik.Application;

public interface IMediaStorage
{
    Task<MediaData> StoreAsync(Stream input, long length, string contentType, string originalFileName, bool icon, CancellationToken ct);
    Task DeleteAsync(string storageKey, CancellationToken ct);
    Stream OpenRead(string storageKey, bool thumbnail);
}
