/*
 * Reads and changes track plans and their panels. Every change runs through
 * ContentMutation.RunAsync, and saves pass an extra true flag that deletes do not. Saves resolve
 * name, slug and description through ContentMetadataResolver with a slug check that ignores the
 * item's own id. On updates they keep the original creation time, and they stamp the current time
 * as the update time. When a saved plan is the active setup's track plan, its new name and slug
 * are pushed to ActiveSetupService.
 */
using PelroVik.Domain;
using Microsoft.Extensions.Logging;

namespace PelroVik.Application;

public sealed class TrackPlanService(ITrackPlanRepository repository, ContentMutation mutations, ActiveSetupService active, TimeProvider clock, ILogger<TrackPlanService> logger)
{
    public Task<IReadOnlyList<TrackPlanOverview>> ListAsync(CancellationToken ct) => repository.ListAsync(ct);

    public async Task<TrackPlanDetails> GetAsync(Guid id, CancellationToken ct)
    {
        // The overview is fetched first so that an unknown plan throws Missing before any panels
        // are listed.
        var overview = await GetOverviewAsync(id, ct);
        var panels = await repository.ListPanelsAsync(id, ct);
        return new TrackPlanDetails(overview, panels);
    }

    async Task<TrackPlanOverview> GetOverviewAsync(Guid id, CancellationToken ct)
        => await repository.GetAsync(id, ct) ?? throw ContentException.Missing();

    public async Task<TrackPanel> GetPanelAsync(Guid trackPlanId, Guid panelId, CancellationToken ct)
        => await repository.GetPanelAsync(trackPlanId, panelId, ct) ?? throw ContentException.Missing();

    public Task<TrackPlanOverview> SaveAsync(Guid? id, string name, string slug, string? description, CancellationToken ct) => mutations.RunAsync(async () =>
    {
        // For a new plan, Guid.Empty is passed as the id to ignore, so every existing slug counts
        // as a clash.
        var metadata = await ContentMetadataResolver.ResolveAsync(name, slug, description, async value => await repository.SlugExistsAsync(value, id ?? Guid.Empty, ct));
        var previous = id is null ? null : await GetOverviewAsync(id.Value, ct);
        var now = clock.GetUtcNow();
        // A new plan gets a version 7 Guid, which sorts by creation time.
        var value = new TrackPlan(id ?? Guid.CreateVersion7(), metadata, previous?.TrackPlan.CreatedAtUtc ?? now, now);
        await repository.SaveAsync(value, id is null, ct);
        if (id is null) logger.LogInformation("TrackPlan created: {TrackPlanId}", value.Id);
        var selected = active.Snapshot.Setup;
        if (selected is not null && selected.TrackPlan?.Id == value.Id)
            await active.RefreshMetadataAsync(selected with { TrackPlan = new ContentReference(value.Id, metadata.Name, metadata.Slug) });
        // The counts come from the stored overview. A new plan has no setups or panels yet, so
        // both counts are 0.
        return new TrackPlanOverview(value, previous?.SetupCount ?? 0, previous?.PanelCount ?? 0);
    }, ct, true);

    public Task DeleteAsync(Guid id, CancellationToken ct) => mutations.RunAsync(async () =>
    {
        var value = await GetOverviewAsync(id, ct);
        // A plan that is used by any setup cannot be deleted.
        if (value.SetupCount > 0) throw ContentException.Referenced();
        await repository.DeleteAsync(id, ct);
        logger.LogInformation("TrackPlan deleted (including panels): {TrackPlanId}", id);
    }, ct);

    public Task<TrackPanel> SavePanelAsync(Guid trackPlanId, Guid? id, string name, string slug, string? description, int sortOrder, CancellationToken ct) => mutations.RunAsync(async () =>
    {
        var metadata = await ContentMetadataResolver.ResolveAsync(name, slug, description, async value => await repository.PanelSlugExistsAsync(trackPlanId, value, id ?? Guid.Empty, ct));
        ContentMetadata.ValidateSortOrder(sortOrder);
        // This throws Missing if the plan does not exist, before any panel is written under it.
        await GetOverviewAsync(trackPlanId, ct);
        // Editing a panel that does not belong to this plan throws Missing.
        var previous = id is null ? null : await repository.GetPanelAsync(trackPlanId, id.Value, ct) ?? throw ContentException.Missing();
        var now = clock.GetUtcNow();
        var value = new TrackPanel(id ?? Guid.CreateVersion7(), trackPlanId, metadata, sortOrder, previous?.CreatedAtUtc ?? now, now);
        await repository.SavePanelAsync(value, id is null, ct);
        if (id is null) logger.LogInformation("TrackPanel created: {PanelId} in {TrackPlanId}", value.Id, trackPlanId);
        return value;
    }, ct, true);

    public Task DeletePanelAsync(Guid trackPlanId, Guid id, CancellationToken ct) => mutations.RunAsync(async () =>
    {
        if (await repository.GetPanelAsync(trackPlanId, id, ct) is null) throw ContentException.Missing();
        await repository.DeletePanelAsync(trackPlanId, id, ct);
        logger.LogInformation("TrackPanel deleted: {PanelId} in {TrackPlanId}", id, trackPlanId);
    }, ct);
}
