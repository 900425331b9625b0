/*
 * Replaces the whole element list of one track panel inside a ContentMutation, using the panel's
 * Revision as an optimistic concurrency token. A save loads the current drawing and rejects it if
 * the caller's revision is stale. It then checks the element count and id uniqueness, and checks
 * every element's references against accessories, routes and panels of the same track plan.
 * Accepted elements get timestamps, and the drawing is stored with the revision increased by one
 * and the elements in a fixed order.
 */
using Microsoft.Extensions.Logging;
using PelroVik.Domain;

namespace PelroVik.Application;

/// <summary>Maintains track panel drawings with optimistic revision checking.</summary>
public sealed class TrackElementService(
    ITrackElementRepository repository,
    ITrackPlanRepository plans,
    IAccessoryRepository accessories,
    ContentMutation mutations,
    TimeProvider clock,
    ILogger<TrackElementService> logger)
{
    /// <summary>Gets the metadata and complete drawing for one panel.</summary>
    public async Task<TrackPanelDrawing> GetAsync(Guid panelId, CancellationToken ct)
        => await repository.GetAsync(panelId, ct) ?? throw ContentException.Missing();

    /// <summary>
    /// Atomically replaces every element in a panel. The expected revision must
    /// match the revision returned from the last reload.
    /// </summary>
    public Task<TrackPanelDrawing> SaveAsync(
        Guid panelId,
        long expectedRevision,
        IReadOnlyList<TrackElement> elements,
        CancellationToken ct)
        => mutations.RunAsync(async () =>
        {
            // Loading through GetAsync also makes a missing panel fail with
            // ContentException.Missing() before any validation runs.
            TrackPanelDrawing previous = await GetAsync(panelId, ct);
            if (previous.Revision != expectedRevision)
            {
                logger.LogWarning(
                    "TrackPanel revision conflict: {PanelId}, expected {Expected}, actual {Actual}",
                    panelId,
                    expectedRevision,
                    previous.Revision);
                throw new ContentException(
                    409,
                    "panel_changed",
                    "This panel has been changed. Reload before saving.");
            }

            // For example, three elements where two share an id give Distinct().Count() of 2,
            // which does not equal 3, so the save is rejected. An empty list passes and clears the
            // panel.
            if (elements.Count > 2000 || elements.Select(e => e.Id).Distinct().Count() != elements.Count)
            {
                throw new ContentValidationException("A panel supports up to 2000 elements with distinct IDs.");
            }

            // Every lookup is scoped to the panel's own TrackPlanId, so an element that references
            // an accessory, route or panel from another plan fails the binding check below.
            IReadOnlyList<Accessory> allAccessories = await accessories.ListAsync(previous.TrackPlanId, ct);
            Dictionary<Guid, Accessory> available = allAccessories.ToDictionary(a => a.Id);
            IReadOnlyList<AccessoryRoute> allRoutes = await accessories.ListRoutesAsync(previous.TrackPlanId, ct);
            HashSet<Guid> routes = allRoutes.Select(route => route.Id).ToHashSet();
            HashSet<Guid> panels = (await plans.ListPanelsAsync(previous.TrackPlanId, ct))
                .Select(p => p.Id)
                .ToHashSet();
            Dictionary<Guid, TrackElement> existing = previous.Elements.ToDictionary(e => e.Id);
            DateTimeOffset now = clock.GetUtcNow();
            List<TrackElement> result = [];
            foreach (TrackElement submitted in elements)
            {
                // TrackPanelId is overwritten with the target panel before validation, so a
                // submitted element cannot place itself on a different panel.
                TrackElement element = (submitted with { TrackPanelId = panelId }).Validate();
                // Each optional reference must either be absent or be found in its set. An
                // accessory must also match the element type: Turnout needs a Turnout, Signal
                // needs a Signal, and Accessory needs a Relay, Light or Other. Any other element
                // type that carries an AccessoryId fails.
                bool bound = (element.AccessoryRouteId is not { } referencedRoute || routes.Contains(referencedRoute))
                             && (element.TargetTrackPanelId is not { } targetPanel || panels.Contains(targetPanel))
                             && (element.AccessoryId is not { } accessoryId
                             || (available.TryGetValue(accessoryId, out Accessory? accessory) && element.ElementType switch
                             {
                                 TrackElementType.Turnout => accessory.Data.AccessoryType == AccessoryType.Turnout,
                                 TrackElementType.Signal => accessory.Data.AccessoryType == AccessoryType.Signal,
                                 TrackElementType.Accessory => accessory.Data.AccessoryType is AccessoryType.Relay
                                 or AccessoryType.Light or AccessoryType.Other,
                                 _ => false,
                             }));
                if (!bound)
                {
                    logger.LogWarning("TrackElement binding validation failure: {ElementId} in {PanelId}", element.Id, panelId);
                    throw new ContentException(400, "track_binding", "References must have a compatible type and belong to the same track plan.");
                }

                // Indexing available directly is fine here because the binding check has already
                // confirmed the accessory is present. For example, a Left turnout with Width 3 is
                // rejected, while Width 2 passes.
                if (element.ElementType == TrackElementType.Turnout
                    && element.Width > 2
                    && element.AccessoryId is { } selectedAccessoryId
                    && available[selectedAccessoryId].Data.TurnoutType
                        is TurnoutType.Left
                        or TurnoutType.Right)
                {
                    throw new ContentValidationException(
                        "Left and right turnouts cannot be longer than two grid cells.");
                }

                // An element whose id already existed in the previous drawing keeps its original
                // CreatedAtUtc, a new id gets now, and every saved element has its UpdatedAtUtc
                // set to now.
                result.Add(element with
                {
                    CreatedAtUtc = existing.GetValueOrDefault(element.Id)?.CreatedAtUtc ?? now,
                    UpdatedAtUtc = now,
                });
            }

            // The checked addition throws instead of wrapping at long.MaxValue. Sorting by Layer,
            // then SortOrder, then Id makes the stored order independent of the order the elements
            // were submitted in.
            TrackPanelDrawing drawing = previous with
            {
                Revision = checked(previous.Revision + 1),
                Elements = result
                    .OrderBy(e => e.Layer)
                    .ThenBy(e => e.SortOrder)
                    .ThenBy(e => e.Id)
                    .ToArray(),
            };
            // The revision that was checked above is passed along with the new drawing.
            await repository.SaveAsync(drawing, expectedRevision, ct);
            logger.LogInformation(
                "TrackPanel saved: {PanelId}, revision {Revision}, {Count} elements",
                panelId,
                drawing.Revision,
                result.Count);
            return drawing;
        }, ct);
}
