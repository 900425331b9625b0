/*
 * Manages locomotives and the records that hang off them (decoder, numbered functions, collections
 * and memberships, images, custom function icons) inside rolling-stock libraries, sitting between
 * callers and IRollingStockRepository plus IMediaStorage. Reads first confirm the owning
 * locomotive or library exists and raise ContentException.Missing otherwise. Every public write
 * runs inside mutations.RunAsync. Uploads store the media bytes first and then the row; if the row
 * write fails, the bytes are removed only once the row is confirmed absent. Removals that leave
 * media behind are followed by CleanupCore, which drains the repository's queue of pending media
 * deletions.
 */
using PelroVik.Domain;
using Microsoft.Extensions.Logging;

namespace PelroVik.Application;

/// <summary>
/// All timestamps come from the injected clock, and new IDs come from Guid.CreateVersion7; the
/// service keeps no state beyond its dependencies.
/// </summary>
public sealed class RollingStockService(
    IRollingStockRepository repository,
    IRollingStockLibraryRepository libraries,
    ContentMutation mutations,
    IMediaStorage media,
    TimeProvider clock,
    ILogger<RollingStockService> logger)
{
    /// <summary>
    /// Only checks that the library exists; the fetched library is discarded.
    /// </summary>
    private async Task RequireLibrary(Guid id, CancellationToken ct)
    {
        if (await libraries.GetAsync(id, ct) is null) throw ContentException.Missing();
    }
    /// <summary>
    /// Used by nearly every other method as the existence guard for a locomotive, so an unknown ID
    /// surfaces as Missing rather than as null or an empty list.
    /// </summary>
    public async Task<LocomotiveSummary> GetAsync(Guid id, CancellationToken ct)
        => await repository.GetAsync(id, ct) ?? throw ContentException.Missing();
    public async Task<LocomotivePage> ListAsync(
        Guid libraryId,
        LocomotiveQuery query,
        CancellationToken ct)
    {
        // Validate returns the normalised query, which replaces the argument before any repository
        // call.
        query = query.Validate();
        await RequireLibrary(libraryId, ct);
        // A collection filter must belong to this library: Collection searches only this library's
        // collections, so a collection ID from another library yields Missing rather than an empty
        // page.
        if (query.CollectionId is { } id) _ = await Collection(libraryId, id, ct);
        return await repository.ListAsync(libraryId, query, ct);
    }
    public Task<LocomotiveSummary> SaveAsync(
        Guid? id,
        Guid? libraryId,
        LocomotiveData data,
        CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            data = data.Validate();
            // A null id means create; a non-null id must already exist, otherwise GetAsync throws,
            // so callers cannot create a locomotive under an ID they choose.
            Locomotive? current = id is null ? null
                : (await GetAsync(id.Value, ct)).Locomotive;
            // The stored library takes precedence over the libraryId argument, so an update never
            // moves a locomotive. Example: current in library L1, argument L2, and the save stays
            // in L1; a create with no libraryId fails validation.
            Guid resolvedLibrary = current?.RollingStockLibraryId
                ?? libraryId ?? throw new ContentValidationException("Library is required.");
            await RequireLibrary(resolvedLibrary, ct);
            // On create, both timestamps get this single value; on update, CreatedAtUtc is carried
            // over from current.
            DateTimeOffset now = clock.GetUtcNow();
            var value = new Locomotive(id ?? Guid.CreateVersion7(),
                resolvedLibrary, data, current?.CreatedAtUtc ?? now, now);
            // The boolean tells the repository whether this is an insert (no current row) or an
            // update.
            await repository.SaveAsync(value, current is null, ct);
            logger.LogInformation(
                "Locomotive saved: {LocomotiveId} in {LibraryId}",
                value.Id, resolvedLibrary);
            // Re-reads so the caller receives the summary as the repository assembles it, not the
            // record just built.
            return await GetAsync(value.Id, ct);
        }, ct);
    public Task<LocomotiveSummary> SetFavoriteAsync(
        Guid id,
        bool favorite,
        CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            Locomotive current = (await GetAsync(id, ct)).Locomotive;
            // The with-expressions copy the stored record and change only Favorite and
            // UpdatedAtUtc; false marks it as an update.
            await repository.SaveAsync(current with
            {
                Data = current.Data with { Favorite = favorite },
                UpdatedAtUtc = clock.GetUtcNow()
            }, false, ct);
            return await GetAsync(id, ct);
        }, ct);
    public Task DeleteAsync(Guid id, CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            _ = await GetAsync(id, ct);
            await repository.DeleteAsync(id, ct);
            // After the row is gone, drains whatever media keys the repository reports as pending
            // deletion.
            await CleanupCore(ct);
            logger.LogInformation("Locomotive deleted: {LocomotiveId}", id);
        }, ct);
    public async Task<LocomotiveDecoder?> GetDecoderAsync(
        Guid id,
        CancellationToken ct)
    {
        // Separates an unknown locomotive (throws) from a locomotive with no decoder (returns
        // null).
        _ = await GetAsync(id, ct);
        return await repository.GetDecoderAsync(id, ct);
    }
    public Task<LocomotiveDecoder> SaveDecoderAsync(
        Guid id,
        DecoderData data,
        CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            data = data.Validate();
            // Goes through GetDecoderAsync so the locomotive check also applies here; an existing
            // decoder keeps its Id and CreatedAtUtc, making the save an upsert.
            LocomotiveDecoder? current = await GetDecoderAsync(id, ct);
            DateTimeOffset now = clock.GetUtcNow();
            var value = new LocomotiveDecoder(
                current?.Id ?? Guid.CreateVersion7(),
                id,
                data,
                current?.CreatedAtUtc ?? now,
                now);
            await repository.SaveDecoderAsync(value, ct);
            return value;
        }, ct);
    public Task DeleteDecoderAsync(Guid id, CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            _ = await GetAsync(id, ct);
            await repository.DeleteDecoderAsync(id, ct);
        }, ct);
    public async Task<IReadOnlyList<LocomotiveFunction>> ListFunctionsAsync(
        Guid id,
        CancellationToken ct)
    {
        _ = await GetAsync(id, ct);
        return await repository.ListFunctionsAsync(id, ct);
    }
    public Task<LocomotiveFunction> SaveFunctionAsync(
        Guid locomotiveId,
        Guid? id,
        FunctionData data,
        CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            data = data.Validate();
            Locomotive locomotive = (await GetAsync(locomotiveId, ct)).Locomotive;
            // The list is loaded once and serves both the id lookup and the duplicate-number
            // check.
            IReadOnlyList<LocomotiveFunction> all = await repository.ListFunctionsAsync(locomotiveId, ct);
            // An id that is not among this locomotive's functions, including one that belongs to
            // another locomotive, is reported as Missing.
            LocomotiveFunction? old = id is null ? null
                : all.SingleOrDefault(f => f.Id == id) ?? throw ContentException.Missing();
            // The function being edited is excluded from the duplicate test. Example: A holds
            // number 1 and B holds number 3; saving A with 3 gives 409, saving A with 1 passes,
            // and a new function with 1 gives 409 because no stored Id equals null.
            if (all.Any(f => f.Data.FunctionNumber == data.FunctionNumber && f.Id != id))
                throw new ContentException(409, "duplicate_function",
                    "This function number is already configured.");
            // A referenced icon must exist and must sit in the locomotive's library.
            if (data.CustomIconId is { } icon)
            {
                CustomFunctionIcon related = await repository.GetIconAsync(icon, ct)
                    ?? throw ContentException.Missing();
                SameLibrary(locomotive.RollingStockLibraryId,
                    related.RollingStockLibraryId);
            }
            DateTimeOffset now = clock.GetUtcNow();
            // The library ID is copied from the locomotive, never taken from the caller.
            var value = new LocomotiveFunction(id ?? Guid.CreateVersion7(),
                locomotiveId,
                locomotive.RollingStockLibraryId,
                data,
                old?.CreatedAtUtc ?? now,
                now);
            await repository.SaveFunctionAsync(value, old is null, ct);
            return value;
        }, ct);
    public Task DeleteFunctionAsync(Guid locomotiveId, Guid id, CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            // ListFunctionsAsync throws Missing if the locomotive itself does not exist.
            IReadOnlyList<LocomotiveFunction> all = await ListFunctionsAsync(locomotiveId, ct);
            if (!all.Any(f => f.Id == id)) throw ContentException.Missing();
            await repository.DeleteFunctionAsync(locomotiveId, id, ct);
        }, ct);
    public async Task<IReadOnlyList<CollectionOverview>> ListCollectionsAsync(
        Guid libraryId,
        CancellationToken ct)
    {
        await RequireLibrary(libraryId, ct);
        return await repository.ListCollectionsAsync(libraryId, ct);
    }
    /// <summary>
    /// Looks the collection up through its library's listing, so the library must exist and a
    /// collection from another library counts as Missing.
    /// </summary>
    private async Task<LocomotiveCollection> Collection(
        Guid libraryId,
        Guid id,
        CancellationToken ct)
        => (await ListCollectionsAsync(libraryId, ct))
            .SingleOrDefault(c => c.Collection.Id == id)?.Collection
        ?? throw ContentException.Missing();
    public Task<LocomotiveCollection> SaveCollectionAsync(
        Guid libraryId,
        Guid? id,
        CollectionData data,
        CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            data = data.Validate();
            await RequireLibrary(libraryId, ct);
            LocomotiveCollection? old = id is null ? null
                : await Collection(libraryId, id.Value, ct);
            DateTimeOffset now = clock.GetUtcNow();
            var value = new LocomotiveCollection(id ?? Guid.CreateVersion7(),
                libraryId, data, old?.CreatedAtUtc ?? now, now);
            await repository.SaveCollectionAsync(value, old is null, ct);
            return value;
        }, ct);
    public Task DeleteCollectionAsync(Guid libraryId, Guid id, CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            _ = await Collection(libraryId, id, ct);
            await repository.DeleteCollectionAsync(libraryId, id, ct);
        }, ct);
    public async Task<IReadOnlyList<Guid>> GetMembershipsAsync(Guid id, CancellationToken ct)
    {
        _ = await GetAsync(id, ct);
        return await repository.GetMembershipsAsync(id, ct);
    }
    public Task<IReadOnlyList<Guid>> SetMembershipsAsync(
        Guid id,
        IReadOnlyList<Guid> ids,
        CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            // Rejects null, more than 1000 entries, or repeats. Example: [A, A] has Count 2 but 1
            // distinct, so it is rejected. An empty list passes.
            if (ids is null || ids.Count > 1000 || ids.Count != ids.Distinct().Count())
                throw new ContentValidationException("Provide at most 1000 distinct collection IDs.");
            Locomotive loco = (await GetAsync(id, ct)).Locomotive;
            IReadOnlyList<CollectionOverview> collections =
                await ListCollectionsAsync(loco.RollingStockLibraryId, ct);
            // Any ID outside the locomotive's library, including one that exists nowhere, is
            // reported as a 409 cross_library conflict rather than Missing.
            HashSet<Guid> allowed = collections.Select(c => c.Collection.Id).ToHashSet();
            if (ids.Any(c => !allowed.Contains(c)))
                throw new ContentException(409, "cross_library",
                    "All collections must exist in the locomotive's library.");
            await repository.SetMembershipsAsync(
                loco.RollingStockLibraryId, id, ids, ct);
            // Returns the list exactly as supplied, not a re-read from the repository.
            return ids;
        }, ct);
    public async Task<IReadOnlyList<LocomotiveImage>> ListImagesAsync(
        Guid id,
        CancellationToken ct)
    {
        _ = await GetAsync(id, ct);
        return await repository.ListImagesAsync(id, ct);
    }
    public async Task<IReadOnlyList<CustomFunctionIcon>> ListIconsAsync(
        Guid libraryId,
        CancellationToken ct)
    {
        await RequireLibrary(libraryId, ct);
        return await repository.ListIconsAsync(libraryId, ct);
    }
    public Task<LocomotiveImage> UploadImageAsync(
        Guid id,
        Stream input,
        long length,
        string type,
        string? name,
        CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            // Confirms the locomotive exists and supplies the count, so the first image uploaded
            // becomes primary.
            IReadOnlyList<LocomotiveImage> images = await ListImagesAsync(id, ct);
            // The boolean passed to StoreAsync is true only for icon uploads.
            MediaData data = await media.StoreAsync(
                input, length, type, name, false, ct);
            var value = new LocomotiveImage(Guid.CreateVersion7(),
                id, data, images.Count == 0, 0, clock.GetUtcNow());
            // The insert may have committed before the error surfaced, so TryRemoveUpload deletes
            // the bytes only when no row with this ID is found; the original exception is then
            // rethrown.
            try
            {
                await repository.AddImageAsync(value, ct);
            }
            catch
            {
                await TryRemoveUpload(value.Id, data.StorageKey, false);
                throw;
            }
            return value;
        }, ct);
    public Task<CustomFunctionIcon> UploadIconAsync(
        Guid libraryId,
        Stream input,
        long length,
        string type,
        string? name,
        CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            await RequireLibrary(libraryId, ct);
            MediaData data = await media.StoreAsync(
                input, length, type, name, true, ct);
            var value = new CustomFunctionIcon(Guid.CreateVersion7(),
                libraryId, data, clock.GetUtcNow());
            try
            {
                await repository.AddIconAsync(value, ct);
            }
            catch
            {
                await TryRemoveUpload(value.Id, data.StorageKey, true);
                throw;
            }
            return value;
        }, ct);
    public Task<LocomotiveImage> ImportExternalImageAsync(
        Guid id,
        Stream input,
        long length,
        string type,
        string? name,
        ExternalImageReference external,
        bool makePrimary,
        CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            // Matching and storage use the normalised reference, so casing differences in the key
            // or hash do not create a second image.
            external = ValidateExternalReference(external);
            IReadOnlyList<LocomotiveImage> images = await ListImagesAsync(id, ct);
            // Matches on database ID and image key; more than one image with the same pair would
            // make SingleOrDefault throw.
            LocomotiveImage? existing = images.SingleOrDefault(image =>
                image.ExternalReference?.DatabaseId == external.DatabaseId &&
                image.ExternalReference.ImageKey == external.ImageKey);
            // When no match exists, existing is null and the comparison fails, because a validated
            // hash is always 64 characters. With an identical hash, nothing is stored, the input
            // stream is left unread, and only the primary flag may change.
            if (existing?.ExternalReference?.ImageSha256 == external.ImageSha256)
            {
                if (makePrimary && !existing.IsPrimary)
                    await repository.SetPrimaryAsync(id, existing.Id, ct);
                return existing with { IsPrimary = makePrimary || existing.IsPrimary };
            }
            MediaData data = await media.StoreAsync(
                input, length, type, name, false, ct);
            // A replacement keeps every field of the existing image except Data and
            // ExternalReference, including its Id and primary state.
            LocomotiveImage value = existing is null ? new(Guid.CreateVersion7(), id,
                data, images.Count == 0, 0, clock.GetUtcNow(), external) : existing with
            {
                Data = data,
                ExternalReference = external
            };
            try
            {
                // Replacement hands over the old storage key alongside the new record.
                if (existing is null)
                    await repository.AddImageAsync(value, ct);
                else
                    await repository.ReplaceImageAsync(
                        value, existing.Data.StorageKey, ct);
                if (makePrimary && !value.IsPrimary)
                    await repository.SetPrimaryAsync(id, value.Id, ct);
                // Cleanup runs inside the try, so a failure there other than an IO or access error
                // also triggers TryRemoveReplacement, which keeps the upload when the row already
                // points at it.
                await CleanupCore(ct);
            }
            catch
            {
                await TryRemoveReplacement(
                    value.Id, data.StorageKey, existing?.Data.StorageKey);
                throw;
            }
            // The returned flag reflects the request without re-reading from the repository.
            return value with { IsPrimary = makePrimary || value.IsPrimary };
        }, ct);
    public Task SetPrimaryAsync(Guid id, Guid imageId, CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            IReadOnlyList<LocomotiveImage> images = await ListImagesAsync(id, ct);
            if (!images.Any(i => i.Id == imageId)) throw ContentException.Missing();
            await repository.SetPrimaryAsync(id, imageId, ct);
        }, ct);
    public Task DeleteImageAsync(Guid id, Guid imageId, CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            IReadOnlyList<LocomotiveImage> images = await ListImagesAsync(id, ct);
            if (!images.Any(i => i.Id == imageId)) throw ContentException.Missing();
            await repository.DeleteImageAsync(id, imageId, ct);
            await CleanupCore(ct);
        }, ct);
    public Task DeleteIconAsync(Guid libraryId, Guid id, CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            IReadOnlyList<CustomFunctionIcon> icons =
                await ListIconsAsync(libraryId, ct);
            if (!icons.Any(i => i.Id == id)) throw ContentException.Missing();
            await repository.DeleteIconAsync(libraryId, id, ct);
            await CleanupCore(ct);
        }, ct);
    public async Task<Stream> ReadMediaAsync(
        Guid id,
        bool icon,
        bool thumbnail,
        CancellationToken ct)
    {
        // The icon flag chooses which table to look up; a missing row or a null stream from
        // storage both surface as Missing.
        MediaData? data = icon
            ? (await repository.GetIconAsync(id, ct))?.Data
            : (await repository.GetImageAsync(id, ct))?.Data;
        if (data is null) throw ContentException.Missing();
        return media.OpenRead(data.StorageKey, thumbnail) ?? throw ContentException.Missing();
    }
    public Task CleanupAsync(CancellationToken ct)
        => mutations.RunAsync(() => CleanupCore(ct), ct);
    private async Task CleanupCore(CancellationToken ct)
    {
        // Each key is acknowledged only after its delete succeeds, so an IO or access failure
        // leaves it queued for the next run. Any other exception stops the loop and propagates.
        foreach (string key in await repository.PendingMediaDeletesAsync(ct))
        {
            try { await media.DeleteAsync(key, ct); await repository.AcknowledgeMediaDeleteAsync(key, ct); }
            catch (Exception error) when (error is IOException or
                UnauthorizedAccessException)
            { logger.LogWarning("Media removal remains queued: {StorageKey}", key); }
        }
    }
    private async Task TryRemoveUpload(Guid id, string key, bool icon)
    {
        // Uses its own 5-second token instead of the caller's, so the removal can still run when
        // the request's token caused the failure.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            // Deletes the bytes only once the row is confirmed absent. Any error, including this
            // timeout, keeps the bytes and logs a warning.
            if (icon
                ? await repository.GetIconAsync(id, timeout.Token) is null
                : await repository.GetImageAsync(id, timeout.Token) is null)
                await media.DeleteAsync(key, timeout.Token);
        }
        catch (Exception) { logger.LogWarning("Upload retained for reconciliation after an uncertain write: {StorageKey}", key); }
    }
    private async Task TryRemoveReplacement(
        Guid id,
        string uploadedKey,
        string? previousKey)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            LocomotiveImage? current = await repository.GetImageAsync(id, timeout.Token);
            // If the row does not reference the new key, including when the row is gone, the
            // replacement did not take effect and the uploaded bytes are deleted.
            if (current?.Data.StorageKey != uploadedKey)
                await media.DeleteAsync(uploadedKey, timeout.Token);
            // A row pointing at the new key means the replacement committed even though an error
            // was raised; the upload is kept and only a warning is logged.
            if (current?.Data.StorageKey == uploadedKey && previousKey is not null &&
                previousKey != uploadedKey)
                logger.LogWarning(
                    "External image replacement committed but its acknowledgement was lost: {ImageId}",
                    id);
        }
        catch (Exception)
        {
            logger.LogWarning(
                "External image upload retained for reconciliation after an uncertain write: {StorageKey}",
                uploadedKey);
        }
    }
    private static ExternalImageReference ValidateExternalReference(
        ExternalImageReference value)
    {
        // The database ID is normalised by RollingStockValues.Text with a 120-character limit.
        string databaseId = RollingStockValues.Text(
            value.DatabaseId, "ExternalDatabaseId", 120, true);
        // The hash must be exactly 64 hex digits in either case; it is stored lowercase so the
        // equality check during import ignores case.
        if (value.ImageSha256.Length != 64 || value.ImageSha256.Any(character =>
                !Uri.IsHexDigit(character)))
            throw new ContentValidationException(
                "External image SHA-256 must contain 64 hexadecimal characters.");
        // A null key becomes "main"; a supplied key is trimmed and lowercased. Example: " Side-2 "
        // becomes "side-2", while a blank key trims to length 0 and is rejected.
        string imageKey = value.ImageKey?.Trim().ToLowerInvariant() ?? "main";
        if (imageKey.Length is < 1 or > 40 || imageKey.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character is not '-'))
            throw new ContentValidationException("Invalid external image key.");
        return value with
        {
            DatabaseId = databaseId,
            ImageSha256 = value.ImageSha256.ToLowerInvariant(),
            ImageKey = imageKey
        };
    }
    /// <summary>
    /// Raises a 409 cross_library conflict whenever the two library IDs differ.
    /// </summary>
    private static void SameLibrary(Guid expected, Guid actual)
    {
        if (expected != actual) throw new ContentException(409, "cross_library",
            "Content must belong to the same library.");
    }
}
