/*
 * Exposes the version 1 HTTP API for accessories and accessory routes. It also maps domain objects
 * to response DTOs and request bodies to domain data. Every route sits in one group whose filter
 * rejects requests until the active setup context reports initialization. Handlers either hand
 * validated domain data to AccessoryService or AccessoryRouteService, or pass test commands
 * straight to AccessoryRuntimeRegistry. Responses are produced through the ToDto extensions.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Domain;
using PelroVik.Server.Runtime;

namespace PelroVik.Server.Services;

public static class AccessoryEndpoints
{
    /// <summary>
    /// Echoes the stored fields back in the same AccessoryRequest shape that clients send, so a
    /// response body can be edited and resent. A null turnout type stays null instead of being
    /// keyed, and null state mappings stay null. The allowed positions are recomputed from type,
    /// turnout and aspect count on every call rather than stored.
    /// </summary>
    public static AccessoryDto ToDto(this Accessory value) =>
        new(value.Id, value.TrackPlanId,
            new AccessoryRequest(value.Data.Name, value.Data.ShortName, value.Data.Description,
                RollingStockValues.Key(value.Data.AccessoryType), value.Data.TurnoutType.HasValue ? RollingStockValues.Key(value.Data.TurnoutType.Value) : null,
                value.Data.Addresses.Select(a => new AccessoryAddressDto(a.Index, a.Address, a.Output)).ToArray(), value.Data.Active, value.Data.SortOrder, value.Data.SignalAspectCount,
                value.Data.StateMappings?.Select(m => new AccessoryStateDigitalMappingDto(m.State, m.OutputCommands.Select(c => new DigitalOutputCommandDto(c.Address, c.Closed, c.Active)).ToArray())).ToArray(), RollingStockValues.Key(value.Data.SignalType)),
            AccessoryPositions.Allowed(value.Data.AccessoryType, value.Data.TurnoutType, value.Data.SignalAspectCount).Select(AccessoryPositions.Key).ToArray(), value.CreatedAtUtc, value.UpdatedAtUtc);

    /// <summary>
    /// Each route step keeps its own id and sequence, and its target state is turned into its
    /// string key.
    /// </summary>
    public static AccessoryRouteDto ToDto(this AccessoryRoute value) =>
        new(value.Id, value.TrackPlanId, value.Name, value.Description, value.SortOrder,
            value.Commands.Select(c => new AccessoryRouteStepDto(c.Id, c.AccessoryId, RollingStockValues.Key(c.TargetState), c.Sequence)).ToArray(),
            value.CreatedAtUtc, value.UpdatedAtUtc, value.Toggleable, value.ButtonColor);

    public static void MapAccessoryEndpoints(this WebApplication app)
    {
        var v1 = app.MapGroup("/api/v1");
        // The filter runs before every endpoint in the group. While setup is incomplete, it throws
        // a ContentException carrying 503 instead of calling the handler.
        v1.AddEndpointFilter(async (context, next) =>
        {
            if (!context.HttpContext.RequestServices.GetRequiredService<IActiveSetupContext>().IsInitialized)
                throw new ContentException(503, "unavailable", "Content initialization is not complete.");
            return await next(context);
        });
        // Builds the cross product of all accessory types and all turnout types, always using an
        // aspect count of 2. For example, 3 accessory types and 4 turnout types would yield 12
        // entries.
        v1.MapGet("/catalogs/accessories", () => Enum.GetValues<AccessoryType>().SelectMany(type => Enum.GetValues<TurnoutType>().Select(turnout => new AccessoryCatalogDto(
            RollingStockValues.Key(type),
            RollingStockValues.Key(turnout),
            AccessoryPositions.Allowed(type, turnout, 2).Select(AccessoryPositions.Key).ToArray()))));
        v1.MapGet("/track-plans/{planId:guid}/accessories", async (Guid planId, AccessoryService service, CancellationToken ct) => (await service.ListAsync(planId, ct)).Select(ToDto));
        v1.MapGet("/accessories/{id:guid}", async (Guid id, AccessoryService service, CancellationToken ct) => (await service.GetAsync(id, ct)).ToDto());
        v1.MapPost("/track-plans/{planId:guid}/accessories", async (Guid planId, AccessoryRequest body, AccessoryService service, CancellationToken ct) =>
        {
            // A null id marks this save as a create; the new id comes back from the service for
            // the Location header.
            var value = await service.SaveAsync(planId, null, ToDomain(body), ct);
            return Results.Created($"/api/v1/accessories/{value.Id}", value.ToDto());
        });
        // On update the plan comes only from the stored accessory, so Guid.Empty is passed instead
        // of a plan id.
        v1.MapPut("/accessories/{id:guid}", async (Guid id, AccessoryRequest body, AccessoryService service, CancellationToken ct) => (await service.SaveAsync(Guid.Empty, id, ToDomain(body), ct)).ToDto());
        v1.MapDelete("/accessories/{id:guid}", async (Guid id, AccessoryService service, CancellationToken ct) => { await service.DeleteAsync(id, ct); return Results.NoContent(); });
        v1.MapPost("/accessories/{id:guid}/test", (Guid id, AccessoryCommandRequest request, AccessoryRuntimeRegistry runtime) =>
        {
            // Guards against a body aimed at a different accessory than the one in the URL.
            if (request.AccessoryId != id) throw new ContentValidationException("Accessory identity does not match.");
            return runtime.Apply(AccessoryCommandKind.SetAccessoryState, request).Accepted;
        });
        v1.MapGet("/track-plans/{planId:guid}/accessory-routes", async (Guid planId, AccessoryRouteService service, CancellationToken ct) => (await service.ListAsync(planId, ct)).Select(ToDto));
        v1.MapGet("/accessory-routes/{id:guid}", async (Guid id, AccessoryRouteService service, CancellationToken ct) => (await service.GetAsync(id, ct)).ToDto());
        v1.MapPost("/track-plans/{planId:guid}/accessory-routes", async (Guid planId, AccessoryRouteRequest body, AccessoryRouteService service, CancellationToken ct) =>
        {
            var value = await SaveRoute(service, planId, null, body, ct);
            return Results.Created($"/api/v1/accessory-routes/{value.Id}", value.ToDto());
        });
        v1.MapPut("/accessory-routes/{id:guid}", async (Guid id, AccessoryRouteRequest body, AccessoryRouteService service, CancellationToken ct) => (await SaveRoute(service, Guid.Empty, id, body, ct)).ToDto());
        v1.MapDelete("/accessory-routes/{id:guid}", async (Guid id, AccessoryRouteService service, CancellationToken ct) => { await service.DeleteAsync(id, ct); return Results.NoContent(); });
    }

    /// <summary>
    /// Validation happens here, before any service call. ToArray forces each projection, so a null
    /// element throws immediately and unknown enum keys fail in Parse.
    /// </summary>
    private static AccessoryData ToDomain(AccessoryRequest value) => new(
        value.Name,
        value.ShortName,
        value.Description,
        RollingStockValues.Parse<AccessoryType>(value.AccessoryType),
        value.TurnoutType == null ? null : RollingStockValues.Parse<TurnoutType>(value.TurnoutType),
        value.Addresses?.Select(a => a is null ? throw new ContentValidationException("Invalid address.") : new AccessoryAddress(a.Index, a.Address, a.Output)).ToArray() ?? [],
        value.Active,
        value.SortOrder,
        value.SignalAspectCount,
        value.StateMappings?.Select(m => m is null || m.OutputCommands is null ? throw new ContentValidationException("Invalid output mapping.") : new AccessoryStateDigitalMapping(m.State, m.OutputCommands.Select(c => c is null ? throw new ContentValidationException("Invalid output.") : new DigitalOutputCommand(c.Address, c.Closed, c.Active)).ToArray())).ToArray(),
        RollingStockValues.Parse<SignalType>(value.SignalType));

    private static Task<AccessoryRoute> SaveRoute(AccessoryRouteService service, Guid plan, Guid? id, AccessoryRouteRequest body, CancellationToken ct)
    {
        // Rejects a missing command list or any null entry before projecting the commands into
        // tuples for the service.
        if (body.Commands is null || body.Commands.Any(c => c is null)) throw new ContentValidationException("Commands are required.");
        return service.SaveAsync(plan, id, body.Name, body.Description, body.SortOrder, body.Commands.Select(c => (c.AccessoryId, c.TargetState, c.Sequence)).ToArray(), ct, body.Toggleable, body.ButtonColor);
    }
}
