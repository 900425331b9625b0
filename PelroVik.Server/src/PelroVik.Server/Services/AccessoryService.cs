/*
 * Two content services for track plans: one for accessories and one for accessory routes. Reads
 * check that the plan or item exists and throw ContentException.Missing otherwise. Every save and
 * delete runs inside the ContentMutation wrapper. A save without an id creates a new item with a
 * version 7 Guid. A save with an id updates that item, keeping its stored plan and creation time;
 * only creations are logged. Route steps are checked against the accessories of the route's plan.
 */
using PelroVik.Application;
using PelroVik.Domain;

namespace PelroVik.Server.Services;

/// <summary>Maintains the accessories of a track plan; every change counts as a runtime-relevant content mutation.</summary>
public sealed class AccessoryService(IAccessoryRepository repository, ITrackPlanRepository plans, ContentMutation mutations, TimeProvider clock, ILogger<AccessoryService> logger)
{
    public async Task<IReadOnlyList<Accessory>> ListAsync(Guid trackPlanId, CancellationToken ct)
    {
        // The plan is checked first, so an unknown plan gives Missing rather than an empty list.
        if (await plans.GetAsync(trackPlanId, ct) is null) throw ContentException.Missing();
        return await repository.ListAsync(trackPlanId, ct);
    }

    public async Task<Accessory> GetAsync(Guid id, CancellationToken ct)
        => await repository.GetAsync(id, ct) ?? throw ContentException.Missing();

    /// <summary>Creates an accessory in <paramref name="trackPlanId"/>, or updates <paramref name="id"/> in its own plan.</summary>
    public Task<Accessory> SaveAsync(Guid trackPlanId, Guid? id, AccessoryData data, CancellationToken ct) => mutations.RunAsync(async () =>
    {
        // Validation runs before any lookup, so invalid data fails without touching the
        // repository.
        var validated = data.Validate();
        // With an id, an unknown accessory throws Missing; a save with an id never creates.
        var previous = id is null ? null : await GetAsync(id.Value, ct);
        // The plan is checked only on create. An update keeps the stored plan and ignores
        // trackPlanId.
        if (previous is null && await plans.GetAsync(trackPlanId, ct) is null) throw ContentException.Missing();
        var now = clock.GetUtcNow();
        // On update, CreatedAtUtc is kept from the stored accessory. On create, both timestamps
        // take the same now.
        var value = new Accessory(id ?? Guid.CreateVersion7(), previous?.TrackPlanId ?? trackPlanId, validated, previous?.CreatedAtUtc ?? now, now);
        // The flag is true on create and false on update.
        await repository.SaveAsync(value, previous is null, ct);
        if (previous is null) logger.LogInformation("Accessory created: {AccessoryId} in {TrackPlanId}", value.Id, value.TrackPlanId);
        return value;
    }, ct);

    public Task DeleteAsync(Guid id, CancellationToken ct) => mutations.RunAsync(async () =>
    {
        // Throws Missing for an unknown id before anything is deleted.
        await GetAsync(id, ct);
        await repository.DeleteAsync(id, ct);
        logger.LogInformation("Accessory deleted: {AccessoryId}", id);
    }, ct);
}

/// <summary>Maintains accessory routes: ordered steps that drive accessories of the same track plan to allowed positions.</summary>
public sealed class AccessoryRouteService(IAccessoryRepository repository, ITrackPlanRepository plans, ContentMutation mutations, TimeProvider clock, ILogger<AccessoryRouteService> logger)
{
    public async Task<IReadOnlyList<AccessoryRoute>> ListAsync(Guid trackPlanId, CancellationToken ct)
    {
        if (await plans.GetAsync(trackPlanId, ct) is null) throw ContentException.Missing();
        return await repository.ListRoutesAsync(trackPlanId, ct);
    }

    public async Task<AccessoryRoute> GetAsync(Guid id, CancellationToken ct)
        => await repository.GetRouteAsync(id, ct) ?? throw ContentException.Missing();

    public Task<AccessoryRoute> SaveAsync(Guid trackPlanId, Guid? id, string name, string? description, int sortOrder,
        IReadOnlyList<(Guid AccessoryId, string TargetState, int Sequence)> commands, CancellationToken ct,
        bool toggleable = true, string? buttonColor = null) => mutations.RunAsync(async () =>
    {
        // The name is required and capped at 120 characters; the description is optional and
        // capped at 2000.
        var validName = RollingStockValues.Text(name, "Name", 120, true);
        var validDescription = RollingStockValues.Text(description, "Description", 2000);
        ContentMetadata.ValidateSortOrder(sortOrder);
        var color = AccessoryRoute.ValidateButtonColor(buttonColor);
        // Rejects an empty step list and repeated sequence numbers. For example, sequences 1, 2, 2
        // give 2 distinct values for 3 steps and fail.
        if (commands.Count == 0 || commands.Select(command => command.Sequence).Distinct().Count() != commands.Count)
            throw new ContentValidationException("A route needs at least one step, each with a distinct sequence.");
        var previous = id is null ? null : await GetAsync(id.Value, ct);
        // On update the stored plan wins, just as for accessories.
        var planId = previous?.TrackPlanId ?? trackPlanId;
        if (previous is null && await plans.GetAsync(planId, ct) is null) throw ContentException.Missing();
        // Indexed by id so each step can resolve its accessory. Only accessories of the route's
        // plan are loaded.
        var accessories = (await repository.ListAsync(planId, ct)).ToDictionary(accessory => accessory.Id);
        var routeId = id ?? Guid.CreateVersion7();
        // Steps are stored in ascending sequence order, and each step gets a new id. On update,
        // all steps are rebuilt rather than matched to old ones.
        var steps = commands.OrderBy(command => command.Sequence).Select(command =>
        {
            if (!accessories.TryGetValue(command.AccessoryId, out var accessory))
                throw new ContentException(400, "route_binding", "Route steps must use accessories of the same track plan.");
            var target = RollingStockValues.Parse<AccessoryPosition>(command.TargetState);
            // The target position must be one that the accessory's type, turnout type and signal
            // aspect count allow.
            if (!AccessoryPositions.Allowed(accessory.Data.AccessoryType, accessory.Data.TurnoutType, accessory.Data.SignalAspectCount).Contains(target))
                throw new ContentValidationException("The target position is not available for this accessory.");
            return new AccessoryRouteCommand(Guid.CreateVersion7(), routeId, command.AccessoryId, target, command.Sequence);
        }).ToArray();
        var now = clock.GetUtcNow();
        var value = new AccessoryRoute(routeId, planId, validName, validDescription, sortOrder, steps, previous?.CreatedAtUtc ?? now, now, toggleable, color);
        await repository.SaveRouteAsync(value, previous is null, ct);
        if (previous is null) logger.LogInformation("Accessory route created: {RouteId} in {TrackPlanId}", value.Id, planId);
        return value;
    }, ct);

    public Task DeleteAsync(Guid id, CancellationToken ct) => mutations.RunAsync(async () =>
    {
        // Throws Missing for an unknown route before anything is deleted.
        await GetAsync(id, ct);
        await repository.DeleteRouteAsync(id, ct);
        logger.LogInformation("Accessory route deleted: {RouteId}", id);
    }, ct);
}
