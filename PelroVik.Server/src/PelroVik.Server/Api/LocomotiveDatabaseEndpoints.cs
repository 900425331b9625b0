/*
 * Exposes HTTP routes for searching an external locomotive image catalogue, listing its filter
 * values, proxying preview images and attaching or refreshing catalogue images on a locomotive.
 * Every handler passes its work to LocomotiveDatabaseService. Catalogue routes share one group,
 * and per-locomotive routes share a group whose id must be a GUID.
 */
using PelroVik.Contracts;

namespace PelroVik.Server.Services;

public static class LocomotiveDatabaseEndpoints
{
    public static void MapLocomotiveDatabaseEndpoints(this WebApplication app)
    {
        var search = app.MapGroup("/api/v1/locomotive-database");
        // The three filters are read from the raw query so that repeated keys, such as
        // railwayCompany=A&railwayCompany=B, arrive as arrays, with null entries turned into empty
        // strings. The limit is 50 when it is omitted.
        search.MapGet("/images", (HttpRequest request, string? q, int? limit, LocomotiveDatabaseService service, CancellationToken ct) =>
            service.SearchAsync(q, request.Query["railwayCompany"].Select(value => value ?? "").ToArray(), request.Query["country"].Select(value => value ?? "").ToArray(), request.Query["vehicleType"].Select(value => value ?? "").ToArray(), limit ?? 50, ct));
        search.MapGet("/railway-companies", (LocomotiveDatabaseService service, CancellationToken ct) => service.RailwayCompaniesAsync(ct));
        search.MapGet("/countries", (LocomotiveDatabaseService service, CancellationToken ct) => service.CountriesAsync(ct));
        search.MapGet("/vehicle-types", (LocomotiveDatabaseService service, CancellationToken ct) => service.VehicleTypesAsync(ct));
        // v is a non-nullable string, so the request is rejected if it is missing. It carries a
        // hash prefix, which means a changed image gets a new URL instead of a cached copy.
        search.MapGet("/images/{id}/preview", async (string id, string v, string? imageKey, HttpContext context, LocomotiveDatabaseService service, CancellationToken ct) =>
        {
            var bytes = await service.PreviewAsync(id, v, ct, imageKey);
            context.Response.Headers.CacheControl = "private,max-age=3600";
            // The response is always labelled PNG, whatever bytes come back.
            return Results.File(bytes, "image/png");
        });

        var group = app.MapGroup("/api/v1/locomotives/{id:guid}");
        // The new image's Url becomes the Location header of the 201 response.
        group.MapPost("/images/from-lokdb", async (Guid id, LocomotiveDatabaseImageRequest request, LocomotiveDatabaseService service, CancellationToken ct) =>
        {
            var dto = RollingStockMapping.ToDto(await service.ImportAsync(id, request.ImageId, ct, request.ImageKey));
            return Results.Created(dto.Url, dto);
        });
        group.MapPut("/images/{imageId:guid}/refresh-from-lokdb", async (Guid id, Guid imageId, LocomotiveDatabaseService service, CancellationToken ct) => RollingStockMapping.ToDto(await service.RefreshAsync(id, imageId, ct)));
    }
}
