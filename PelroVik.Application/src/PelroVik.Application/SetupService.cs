/*
 * Reads, creates, updates and deletes operating setups, each of which points at one rolling-stock
 * library and optionally one track plan. Saves and deletes run inside ContentMutation.RunAsync. A
 * save validates the input and resolves both references to name-and-slug pairs before it writes. A
 * setup that is currently active can neither be deleted nor have its references changed, and
 * saving an active setup pushes its new metadata into ActiveSetupService.
 */
using Microsoft.Extensions.Logging;
using PelroVik.Domain;

namespace PelroVik.Application;

/// <summary>Maintains operating setup definitions and active references.</summary>
public sealed class SetupService(
    ISetupRepository repository,
    IRollingStockLibraryRepository libraries,
    ITrackPlanRepository plans,
    ContentMutation mutations,
    ActiveSetupService active,
    TimeProvider clock,
    ILogger<SetupService> logger)
{
    /// <summary>Lists setups.</summary>
    public Task<IReadOnlyList<ResolvedSetup>> ListAsync(CancellationToken ct)
        => repository.ListAsync(ct);

    /// <summary>Gets a setup by identifier.</summary>
    public async Task<ResolvedSetup> GetAsync(Guid id, CancellationToken ct)
        => await repository.GetAsync(id, ct)
           ?? throw ContentException.Missing();

    /// <summary>Gets a setup by slug.</summary>
    public async Task<ResolvedSetup> GetBySlugAsync(string slug, CancellationToken ct)
        => await repository.GetBySlugAsync(slug, ct)
           ?? throw ContentException.Missing();

    /// <summary>Creates a setup, or updates metadata and references when its identifier is supplied.</summary>
    public Task<ResolvedSetup> SaveAsync(
        Guid? id,
        string name,
        string slug,
        string? description,
        Guid rollingStockLibraryId,
        Guid? trackPlanId,
        CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            // The resolver checks name, slug and description and uses this callback to ask the
            // repository whether a slug is taken, passing the setup's own id, or Guid.Empty when a
            // new setup is being created.
            ContentMetadata metadata = await ContentMetadataResolver.ResolveAsync(
                name,
                slug,
                description,
                value => repository.SlugExistsAsync(value, id ?? Guid.Empty, ct));
            // A library is mandatory, so an empty identifier is rejected before anything is looked
            // up.
            if (rollingStockLibraryId == Guid.Empty)
            {
                throw new ContentValidationException("Select a rolling-stock library.");
            }

            // A null trackPlanId means the setup has no plan, but an explicit Guid.Empty is
            // rejected rather than being treated as an omission.
            if (trackPlanId == Guid.Empty)
            {
                throw new ContentValidationException("Select an existing track plan or omit it.");
            }

            // When an id is supplied, GetAsync throws ContentException.Missing() for an unknown
            // setup, so an update never silently turns into a create.
            ResolvedSetup? existing = id is null
                ? null
                : await GetAsync(id.Value, ct);
            // This applies only when the setup being saved is the active one and its library or
            // plan differs from what is stored. Metadata-only edits to the active setup still go
            // through and are handled further down.
            if (existing is not null
                && active.Snapshot.Setup?.Setup.Id == id
                && (existing.Setup.RollingStockLibraryId != rollingStockLibraryId
                    || existing.Setup.TrackPlanId != trackPlanId))
            {
                throw new ContentException(
                    409,
                    "active_references",
                    "Deactivate this setup before changing its references.");
            }

            // Both targets must exist, and their overviews provide the id, name and slug that go
            // into each ContentReference.
            LibraryOverview library = await libraries.GetAsync(rollingStockLibraryId, ct)
                                      ?? throw ContentException.Missing();
            TrackPlanOverview? plan = trackPlanId is { } selectedPlanId
                ? await plans.GetAsync(selectedPlanId, ct) ?? throw ContentException.Missing()
                : null;
            DateTimeOffset now = clock.GetUtcNow();
            // An update keeps the stored CreatedAtUtc and only moves the update time, while a new
            // setup gets a version 7 Guid and uses now for both timestamps.
            Setup drafted = new(
                id ?? Guid.CreateVersion7(),
                metadata,
                rollingStockLibraryId,
                trackPlanId,
                existing?.Setup.CreatedAtUtc ?? now,
                now);
            ResolvedSetup setup = new(
                drafted,
                new ContentReference(library.Library.Id, library.Library.Metadata.Name, library.Library.Metadata.Slug),
                plan is null ? null : new ContentReference(plan.TrackPlan.Id, plan.TrackPlan.Metadata.Name, plan.TrackPlan.Metadata.Slug));
            // The second argument is true only when no id was given, which tells the repository
            // this is a new row.
            await repository.SaveAsync(drafted, id is null, ct);
            if (id is null)
            {
                logger.LogInformation("Setup created: {SetupId}", drafted.Id);
            }

            // The active snapshot is refreshed so it shows the new name and slug, and the check
            // above guarantees its references have not changed.
            if (active.Snapshot.Setup?.Setup.Id == drafted.Id)
            {
                await active.RefreshMetadataAsync(setup);
            }

            return setup;
        },
        ct,
        true);

    /// <summary>Deletes an inactive setup.</summary>
    public Task DeleteAsync(Guid id, CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            // This confirms the setup exists first, so an unknown id fails with Missing instead of
            // reaching the repository delete.
            await GetAsync(id, ct);
            if (active.Snapshot.Setup?.Setup.Id == id)
            {
                throw new ContentException(409, "active_setup", "Deactivate this setup or activate another setup before deleting it.");
            }

            await repository.DeleteAsync(id, ct);
            logger.LogInformation("Setup deleted: {SetupId}", id);
        },
        ct);
}
