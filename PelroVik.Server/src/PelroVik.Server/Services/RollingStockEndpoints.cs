/*
 * Registers the HTTP API for locomotives, their decoders, functions, collections, function icons
 * and images, plus catalog and media-limit lookups, all under one /api/v1 route group. A filter on
 * that group rejects each request with a 503 content exception until the active setup context
 * reports it is initialized. Handlers turn route values and request bodies into calls on
 * RollingStockService through RollingStockMapping, then map the results back to DTOs. Uploads go
 * through the private Upload helper, which enforces a per-kind byte limit before the service sees
 * the stream, and stored media is returned as WebP with caching headers.
 */
using System.Text.Json;
using PelroVik.Application;
using PelroVik.Contracts;
using Microsoft.Extensions.Options;
using PelroVik.Domain;
using PelroVik.Licensing;
using PelroVik.Server.Media;

namespace PelroVik.Server.Services;

/// <summary>Exposes Rolling Stock and shared catalog contracts under /api/v1.</summary>
public static class RollingStockEndpoints
{
    public static void MapRollingStockEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/v1");
        // Filters added to this group also run for the nested locomotives and one groups, the
        // media routes and the function template routes mapped onto it, so none of them reaches a
        // service before setup has finished.
        group.AddEndpointFilter(async (context, next) =>
        {
            if (!context.HttpContext.RequestServices.GetRequiredService<IActiveSetupContext>().IsInitialized)
            {
                throw new ContentException(503, "unavailable", "Content initialization is not complete.");
            }

            return await next(context);
        });
        // Category fills both the second and third DTO fields, and the icon URL is built by
        // appending the symbol key and ".svg" to a fixed built-in asset path.
        group.MapGet("/catalog/locomotive-symbols",
            () => RollingStockCatalog.Symbols.Select(i => new CatalogEntryDto(
                i.Key, i.Category, i.Category, i.DisplayName, i.DisplayNameDe,
                "/assets/icons/locomotives/" + i.Key + ".svg")));
        FunctionTemplateEndpoints.MapFunctionTemplates(group);
        group.MapGet("/catalog/function-icons",
            () => RollingStockCatalog.FunctionIcons.Select(i => new CatalogEntryDto(
                i.Key, i.Category, i.Category, i.DisplayName, i.DisplayNameDe,
                BuiltInAssetPaths.FunctionIconUrl(i.Key))));
        // The two byte limits reported here come from the same options the icon and image upload
        // handlers pass to Upload as their maximum.
        group.MapGet("/media/limits",
            (IOptions<MediaOptions> options) => new MediaLimitsDto(
                options.Value.LocomotiveImageMaxBytes,
                options.Value.FunctionIconMaxBytes,
                options.Value.MaxDimension,
                options.Value.MaxPixels));

        // The guid constraint makes a non-GUID library id fail to match the route, so such
        // requests never reach the handlers.
        var locomotives = group.MapGroup("/rolling-stock-libraries/{libraryId:guid}");
        // Omitted paging values default to page 1 with 24 items per page. The locomotive type is
        // parsed only when the query string supplies it, so an absent type leaves that filter
        // null.
        locomotives.MapGet("/locomotives", async (Guid libraryId, bool? favorite, bool? active,
            Guid? collectionId, string? search, string? locomotiveType, int? page, int? pageSize,
            RollingStockService service, CancellationToken ct) =>
            RollingStockMapping.ToDto(await service.ListAsync(libraryId, new LocomotiveQuery(
                favorite, active, collectionId, search, locomotiveType is null
                    ? null : RollingStockValues.Parse<LocomotiveType>(locomotiveType),
                page ?? 1, pageSize ?? 24), ct)));
        // Passing a null id to SaveAsync together with the library id is the create path. The
        // Location header points at the library-independent /locomotives/{id} route rather than at
        // this library route.
        locomotives.MapPost("/locomotives", async (Guid libraryId, LocomotiveRequest request,
            RollingStockService service, CancellationToken ct) =>
        {
            var created = RollingStockMapping.ToDto(await service.SaveAsync(
                null, libraryId, RollingStockMapping.ToDomain(request), ct));
            return Results.Created($"/api/v1/locomotives/{created.Id}", created);
        });

        // Routes in this group address a locomotive by its id alone, without a library id.
        var one = group.MapGroup("/locomotives/{id:guid}");
        one.MapGet("/", async (Guid id, RollingStockService service, CancellationToken ct) =>
            RollingStockMapping.ToDto(await service.GetAsync(id, ct)));
        // Passing the route id with a null library id makes SaveAsync update the existing
        // locomotive.
        one.MapPut("/", async (Guid id, LocomotiveRequest request, RollingStockService service, CancellationToken ct) =>
            RollingStockMapping.ToDto(await service.SaveAsync(id, null, RollingStockMapping.ToDomain(request), ct)));
        one.MapDelete("/", async (Guid id, RollingStockService service, CancellationToken ct) =>
        {
            await service.DeleteAsync(id, ct); return Results.NoContent();
        });
        one.MapPut("/favorite", async (Guid id, FavoriteRequest request, RollingStockService service, CancellationToken ct) =>
            RollingStockMapping.ToDto(await service.SetFavoriteAsync(id, request.Favorite, ct)));
        // A locomotive without a decoder yields 200 with a literal JSON null body instead of a
        // 404.
        one.MapGet("/decoder", async (Guid id, RollingStockService service, CancellationToken ct) =>
            await service.GetDecoderAsync(id, ct) is { } decoder
                ? Results.Json(RollingStockMapping.ToDto(decoder))
                : Results.Content("null", "application/json"));
        one.MapPut("/decoder", async (Guid id, DecoderRequest request, RollingStockService service, CancellationToken ct) =>
            RollingStockMapping.ToDto(await service.SaveDecoderAsync(id, RollingStockMapping.ToDomain(request), ct)));
        one.MapDelete("/decoder", async (Guid id, RollingStockService service, CancellationToken ct) =>
        {
            await service.DeleteDecoderAsync(id, ct); return Results.NoContent();
        });
        one.MapGet("/functions", async (Guid id, RollingStockService service, CancellationToken ct) =>
            (await service.ListFunctionsAsync(id, ct)).Select(RollingStockMapping.ToDto));
        // The single function is found by loading the whole function list and filtering it. A
        // missing id throws ContentException.Missing, and SingleOrDefault would throw if two
        // functions shared the id.
        one.MapGet("/functions/{functionId:guid}", async (Guid id, Guid functionId, RollingStockService service, CancellationToken ct) =>
            RollingStockMapping.ToDto((await service.ListFunctionsAsync(id, ct)).SingleOrDefault(f => f.Id == functionId)
                ?? throw ContentException.Missing()));
        one.MapPost("/functions", async (Guid id, FunctionRequest request, RollingStockService service, CancellationToken ct) =>
        {
            // A null function id to SaveFunctionAsync creates a new function; the PUT route below
            // passes the route id instead.
            var function = RollingStockMapping.ToDto(await service.SaveFunctionAsync(id, null,
                RollingStockMapping.ToDomain(request), ct));
            return Results.Created($"/api/v1/locomotives/{id}/functions/{function.Id}", function);
        });
        one.MapPut("/functions/{functionId:guid}", async (Guid id, Guid functionId, FunctionRequest request,
            RollingStockService service, CancellationToken ct) =>
            RollingStockMapping.ToDto(await service.SaveFunctionAsync(id, functionId,
                RollingStockMapping.ToDomain(request), ct)));
        one.MapDelete("/functions/{functionId:guid}", async (Guid id, Guid functionId, RollingStockService service, CancellationToken ct) =>
        {
            await service.DeleteFunctionAsync(id, functionId, ct); return Results.NoContent();
        });

        locomotives.MapGet("/collections", async (Guid libraryId, RollingStockService service, CancellationToken ct) =>
            (await service.ListCollectionsAsync(libraryId, ct)).Select(RollingStockMapping.ToDto));
        // The same list-and-filter lookup as for functions, matching on the nested Collection.Id.
        locomotives.MapGet("/collections/{collectionId:guid}", async (Guid libraryId, Guid collectionId, RollingStockService service, CancellationToken ct) =>
            RollingStockMapping.ToDto((await service.ListCollectionsAsync(libraryId, ct))
                .SingleOrDefault(c => c.Collection.Id == collectionId) ?? throw ContentException.Missing()));
        locomotives.MapPost("/collections", async (Guid libraryId, CollectionRequest request, RollingStockService service, CancellationToken ct) =>
        {
            var collection = RollingStockMapping.ToDto(await service.SaveCollectionAsync(libraryId, null,
                new CollectionData(request.Name, request.Description, request.SortOrder), ct), 0);
            return Results.Created($"/api/v1/rolling-stock-libraries/{libraryId}/collections/{collection.Id}", collection);
        });
        locomotives.MapPut("/collections/{collectionId:guid}", async (Guid libraryId, Guid collectionId, CollectionRequest request, RollingStockService service, CancellationToken ct) =>
            RollingStockMapping.ToDto(await service.SaveCollectionAsync(libraryId, collectionId,
                new CollectionData(request.Name, request.Description, request.SortOrder), ct), 0));
        locomotives.MapDelete("/collections/{collectionId:guid}", async (Guid libraryId, Guid collectionId, RollingStockService service, CancellationToken ct) =>
        {
            await service.DeleteCollectionAsync(libraryId, collectionId, ct); return Results.NoContent();
        });
        // Membership reads and writes return the service task's result directly, with no mapping
        // to a DTO.
        one.MapGet("/collections", (Guid id, RollingStockService service, CancellationToken ct)
            => service.GetMembershipsAsync(id, ct));
        one.MapPut("/collections", (Guid id, MembershipRequest request, RollingStockService service, CancellationToken ct)
            => service.SetMembershipsAsync(id, request.CollectionIds, ct));

        locomotives.MapGet("/function-icons", async (Guid libraryId, RollingStockService service, CancellationToken ct) =>
            (await service.ListIconsAsync(libraryId, ct)).Select(RollingStockMapping.ToDto));
        locomotives.MapPost("/function-icons", async (Guid libraryId, HttpContext context, RollingStockService service,
            IOptions<MediaOptions> limits, CancellationToken ct) =>
        {
            // Function icons are limited by FunctionIconMaxBytes, while locomotive images below
            // use LocomotiveImageMaxBytes.
            var file = await Upload(context, limits.Value.FunctionIconMaxBytes, ct);
            // The upload stream is disposed when the handler returns, after the service has
            // consumed it.
            await using var stream = file.OpenReadStream();
            var result = RollingStockMapping.ToDto(await service.UploadIconAsync(
                libraryId, stream, file.Length, file.ContentType, file.FileName, ct));
            // The Location header is the media URL of the stored icon, not an API resource route.
            return Results.Created(result.Url, result);
        });
        locomotives.MapDelete("/function-icons/{iconId:guid}", async (Guid libraryId, Guid iconId, RollingStockService service, CancellationToken ct) =>
        {
            await service.DeleteIconAsync(libraryId, iconId, ct); return Results.NoContent();
        });
        one.MapGet("/images", async (Guid id, RollingStockService service, CancellationToken ct) =>
            (await service.ListImagesAsync(id, ct)).Select(RollingStockMapping.ToDto));
        one.MapPost("/images", async (Guid id, HttpContext context, RollingStockService service,
            IOptions<MediaOptions> limits, CancellationToken ct) =>
        {
            var file = await Upload(context, limits.Value.LocomotiveImageMaxBytes, ct);
            await using var stream = file.OpenReadStream();
            var result = RollingStockMapping.ToDto(await service.UploadImageAsync(
                id, stream, file.Length, file.ContentType, file.FileName, ct));
            return Results.Created(result.Url, result);
        });
        one.MapDelete("/images/{imageId:guid}", async (Guid id, Guid imageId, RollingStockService service, CancellationToken ct) =>
        {
            await service.DeleteImageAsync(id, imageId, ct); return Results.NoContent();
        });
        one.MapPut("/images/{imageId:guid}/primary", async (Guid id, Guid imageId, RollingStockService service, CancellationToken ct) =>
        {
            // After the primary image changes, the images are reloaded and the requested one is
            // returned. Single throws unless exactly one image has that id.
            await service.SetPrimaryAsync(id, imageId, ct);
            return RollingStockMapping.ToDto((await service.ListImagesAsync(id, ct))
                .Single(i => i.Id == imageId));
        });

        // The nested loops register four GET routes: /media/locomotives/{id},
        // /media/locomotives/{id}/thumbnail, /media/function-icons/{id} and
        // /media/function-icons/{id}/thumbnail. Each lambda captures its own isIcon and small
        // values, because foreach declares fresh variables on every iteration.
        foreach (var (prefix, isIcon) in new[] { ("locomotives", false), ("function-icons", true) })
        {
            foreach (var small in new[] { false, true })
            {
                group.MapGet("/media/" + prefix + "/{id:guid}" + (small ? "/thumbnail" : ""),
                    async (Guid id, HttpContext context, RollingStockService service, CancellationToken ct) =>
                    {
                        var stream = await service.ReadMediaAsync(id, isIcon, small, ct);
                        context.Response.Headers.XContentTypeOptions = "nosniff";
                        // max-age=86400 lets the browser reuse the image for one day, and private
                        // keeps shared caches from storing it.
                        context.Response.Headers.CacheControl = "private,max-age=86400";
                        return Results.File(stream, "image/webp");
                    });
            }
        }
    }

    /// <summary>
    /// The checks run from the cheapest to the most costly: fetch-site header, declared length,
    /// server body cap, content type, multipart parsing, field shape and finally the file's own
    /// size. Each failure throws a content exception instead of returning a result.
    /// </summary>
    private static async Task<IFormFile> Upload(HttpContext context, long maximum, CancellationToken ct)
    {
        // Only the exact value "cross-site" is refused; a missing header or any other value
        // passes.
        if (context.Request.Headers["Sec-Fetch-Site"] == "cross-site")
        {
            throw new ContentException(403, "request_failed", "Cross-site uploads are not accepted.");
        }

        // A 64 KiB allowance covers multipart boundaries and headers. For example, a
        // 1,048,576-byte maximum allows a declared body of 1,114,112 bytes. A request without
        // Content-Length compares false here and relies on the body-size cap below.
        if (context.Request.ContentLength > maximum + 64 * 1024)
        {
            throw new ContentException(413, "media_too_large", "The image exceeds the upload limit.");
        }

        var limit = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        // The feature becomes read-only once the body has begun to be read, and in that case the
        // server's existing limit stays in force.
        if (limit is { IsReadOnly: false })
        {
            limit.MaxRequestBodySize = maximum + 64 * 1024;
        }

        if (!context.Request.HasFormContentType)
        {
            throw new ContentValidationException("Use multipart/form-data with a file field.");
        }

        IFormCollection form;
        try
        {
            // ValueCountLimit caps the number of form entries at 4, and each part's headers may
            // use at most 8192 bytes.
            form = await context.Request.ReadFormAsync(new Microsoft.AspNetCore.Http.Features.FormOptions
            {
                MultipartBodyLengthLimit = maximum + 64 * 1024,
                ValueCountLimit = 4,
                MultipartHeadersLengthLimit = 8192
            }, ct);
        }
        catch (InvalidDataException)
        {
            // ReadFormAsync throws InvalidDataException both for malformed multipart data and when
            // one of the limits above is exceeded, so both cases reach the client as a single 400.
            throw new ContentException(400, "invalid_image", "Invalid multipart upload or upload limit exceeded.");
        }

        // Plain text fields may accompany the file, but there must be exactly one file part and
        // its field name must be "file".
        if (form.Files.Count != 1 || form.Files[0].Name != "file")
        {
            throw new ContentValidationException("Provide exactly one file field.");
        }

        // The 64 KiB allowance applies only to the whole body, so the file content itself must
        // still fit within the maximum.
        if (form.Files[0].Length > maximum)
        {
            throw new ContentException(413, "media_too_large", "The image exceeds the upload limit.");
        }

        return form.Files[0];
    }
}
