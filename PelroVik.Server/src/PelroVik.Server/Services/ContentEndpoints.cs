/*
 * Sets up the content API's error responses and its HTTP endpoints under /api/v1 for rolling-stock
 * libraries, track plans and their panels, setups, and the active setup. Handlers pass route and
 * body values straight to the application services and turn results into DTOs through
 * ContentMapping. Failures are not handled in the handlers: exceptions escape to the exception
 * handler added by UseContentErrors, which turns them into problem-details bodies with a matching
 * "code" extension. Every route in the group first passes a filter that returns 503 until the
 * active-setup context reports it is initialized.
 */
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using MySqlConnector;

namespace PelroVik.Server.Services;

public static class ContentEndpoints
{
    /// <summary>
    /// Adds middleware, so it only catches exceptions and formats status codes from components
    /// added to the pipeline after it.
    /// </summary>
    public static void UseContentErrors(this WebApplication app)
    {
        // The content, validation and bad-request exceptions are expected client or domain
        // failures, so the middleware's diagnostic logging is suppressed for them. Every other
        // exception is still logged.
        app.UseExceptionHandler(new ExceptionHandlerOptions
        {
            SuppressDiagnosticsCallback = context =>
                context.Exception is ContentValidationException or ContentException or BadHttpRequestException,
            ExceptionHandler = async context =>
            {
                // If the feature or its error is missing, the switch below receives null and falls
                // through to the generic 500 case.
                var exception = context.Features.Get<IExceptionHandlerFeature>()?.Error;
                // Only the content exception types pass their own message to the client; storage
                // and unknown failures get fixed text. For example, a BadHttpRequestException with
                // status 413 becomes (413, "media_too_large", ...), and one with status 400
                // becomes (400, "validation", ...).
                var (status, code, message) = exception switch
                {
                    ContentValidationException validation => (StatusCodes.Status400BadRequest, "validation", validation.Message),
                    ContentException content => (content.Status, content.Code, content.Message),
                    BadHttpRequestException request => (
                        request.StatusCode,
                        request.StatusCode == StatusCodes.Status413PayloadTooLarge ? "media_too_large" : "validation",
                        "The request body is invalid or too large."),
                    IOException or UnauthorizedAccessException =>
                        (StatusCodes.Status503ServiceUnavailable, "unavailable", "Media storage is currently unavailable."),
                    MySqlException =>
                        (StatusCodes.Status503ServiceUnavailable, "unavailable", "Content storage is currently unavailable."),
                    _ => (StatusCodes.Status500InternalServerError, "unexpected", "The request could not be completed.")
                };

                // Title and the "code" extension carry the same short code, so clients can read
                // either field.
                await Results.Problem(
                    detail: message,
                    statusCode: status,
                    title: code,
                    extensions: new Dictionary<string, object?> { ["code"] = code })
                    .ExecuteAsync(context);
            }
        });

        // Covers error statuses that were set without a response body, such as a 404 when an id
        // segment fails the guid route constraint (for example /api/v1/setups/abc), or 401/403
        // from authorization. The body gets the same code shape as the exception handler's.
        app.UseStatusCodePages(async statusContext =>
        {
            var status = statusContext.HttpContext.Response.StatusCode;
            // Statuses without a case here, such as 405 or 500, get the generic "request_failed"
            // code.
            var code = status switch
            {
                StatusCodes.Status400BadRequest => "validation",
                StatusCodes.Status404NotFound => "not_found",
                StatusCodes.Status401Unauthorized => "login_required",
                StatusCodes.Status403Forbidden => "permission_denied",
                StatusCodes.Status429TooManyRequests => "too_many_attempts",
                _ => "request_failed"
            };
            await Results
                .Problem(
                    statusCode: status,
                    title: code,
                    extensions: new Dictionary<string, object?> { ["code"] = code })
                .ExecuteAsync(statusContext.HttpContext);
        });
    }

    public static void MapContentEndpoints(this WebApplication app)
    {
        var api = app.MapGroup("/api/v1");
        // The filter covers every endpoint in the group, including the active-setup routes.
        // Activation itself is therefore refused with 503 until initialization completes.
        api.AddEndpointFilter(async (context, next) =>
        {
            if (!context.HttpContext.RequestServices.GetRequiredService<IActiveSetupContext>().IsInitialized)
            {
                return Results.Problem(
                    detail: "Content initialization is not complete.",
                    statusCode: StatusCodes.Status503ServiceUnavailable,
                    title: "unavailable",
                    extensions: new Dictionary<string, object?> { ["code"] = "unavailable" });
            }

            return await next(context);
        });

        var libraries = api.MapGroup("/rolling-stock-libraries");
        // The method group picks the ToDto overload that matches the element type the service
        // returns.
        libraries.MapGet("/", async (RollingStockLibraryService service, CancellationToken ct) =>
            (await service.ListAsync(ct)).Select(ContentMapping.ToDto));
        libraries.MapGet("/{id:guid}", async (Guid id, RollingStockLibraryService service, CancellationToken ct) =>
            (await service.GetAsync(id, ct)).ToDto());
        // Passing null as the id makes SaveAsync treat the call as a create. The Location header
        // is then built from the id the service assigned.
        libraries.MapPost("/", async (ContentRequest request, RollingStockLibraryService service, CancellationToken ct) =>
        {
            var dto = (await service.SaveAsync(null, request.Name, request.Slug, request.Description, ct)).ToDto();
            return Results.Created($"/api/v1/rolling-stock-libraries/{dto.Id}", dto);
        });
        // Updates reuse the same SaveAsync with the route id; errors such as a missing item come
        // back as exceptions that the handler formats.
        libraries.MapPut("/{id:guid}", async (Guid id, ContentRequest request, RollingStockLibraryService service, CancellationToken ct) =>
            (await service.SaveAsync(id, request.Name, request.Slug, request.Description, ct)).ToDto());
        // The handler returns 204 with no body. A failed delete surfaces as an exception.
        libraries.MapDelete("/{id:guid}", async (Guid id, RollingStockLibraryService service, CancellationToken ct) =>
        {
            await service.DeleteAsync(id, ct);
            return Results.NoContent();
        });

        var plans = api.MapGroup("/track-plans");
        plans.MapGet("/", async (TrackPlanService service, CancellationToken ct) =>
            (await service.ListAsync(ct)).Select(ContentMapping.ToDto));
        plans.MapGet("/{id:guid}", async (Guid id, TrackPlanService service, CancellationToken ct) =>
            (await service.GetAsync(id, ct)).ToDto());
        plans.MapPost("/", async (ContentRequest request, TrackPlanService service, CancellationToken ct) =>
        {
            var dto = (await service.SaveAsync(null, request.Name, request.Slug, request.Description, ct)).ToDto();
            return Results.Created($"/api/v1/track-plans/{dto.Id}", dto);
        });
        plans.MapPut("/{id:guid}", async (Guid id, ContentRequest request, TrackPlanService service, CancellationToken ct) =>
            (await service.SaveAsync(id, request.Name, request.Slug, request.Description, ct)).ToDto());
        plans.MapDelete("/{id:guid}", async (Guid id, TrackPlanService service, CancellationToken ct) =>
        {
            await service.DeleteAsync(id, ct);
            return Results.NoContent();
        });

        // Panels are read by loading the whole track plan, so an unknown plan id fails the same
        // way as GET on the plan itself.
        plans.MapGet("/{trackPlanId:guid}/panels", async (Guid trackPlanId, TrackPlanService service, CancellationToken ct) =>
            (await service.GetAsync(trackPlanId, ct)).Panels.Select(ContentMapping.ToDto));
        plans.MapGet("/{trackPlanId:guid}/panels/{panelId:guid}", async (
            Guid trackPlanId, Guid panelId, TrackPlanService service, CancellationToken ct) =>
            (await service.GetPanelAsync(trackPlanId, panelId, ct)).ToDto());
        // The plan id comes from the route, not the body, and null asks SavePanelAsync to create a
        // panel.
        plans.MapPost("/{trackPlanId:guid}/panels", async (Guid trackPlanId, TrackPanelRequest request, TrackPlanService service, CancellationToken ct) =>
        {
            var dto = (await service.SavePanelAsync(trackPlanId, null, request.Name, request.Slug, request.Description,
                request.SortOrder, ct)).ToDto();
            return Results.Created($"/api/v1/track-plans/{trackPlanId}/panels/{dto.Id}", dto);
        });
        plans.MapPut("/{trackPlanId:guid}/panels/{panelId:guid}", async (
            Guid trackPlanId, Guid panelId, TrackPanelRequest request, TrackPlanService service, CancellationToken ct) =>
            (await service.SavePanelAsync(trackPlanId, panelId, request.Name, request.Slug, request.Description,
                request.SortOrder, ct)).ToDto());
        plans.MapDelete("/{trackPlanId:guid}/panels/{panelId:guid}", async (Guid trackPlanId, Guid panelId, TrackPlanService service, CancellationToken ct) =>
        {
            await service.DeletePanelAsync(trackPlanId, panelId, ct);
            return Results.NoContent();
        });

        var setups = api.MapGroup("/setups");
        setups.MapGet("/", async (SetupService service, CancellationToken ct) =>
            (await service.ListAsync(ct)).Select(ContentMapping.ToDto));
        setups.MapGet("/{id:guid}", async (Guid id, SetupService service, CancellationToken ct) =>
            (await service.GetAsync(id, ct)).ToDto());
        // The slug has no route constraint, so any single path segment reaches GetBySlugAsync.
        setups.MapGet("/by-slug/{slug}", async (string slug, SetupService service, CancellationToken ct) =>
            (await service.GetBySlugAsync(slug, ct)).ToDto());
        setups.MapPost("/", async (SetupRequest request, SetupService service, CancellationToken ct) =>
        {
            var dto = (await service.SaveAsync(null, request.Name, request.Slug, request.Description,
                request.RollingStockLibraryId, request.TrackPlanId, ct)).ToDto();
            return Results.Created($"/api/v1/setups/{dto.Id}", dto);
        });
        setups.MapPut("/{id:guid}", async (Guid id, SetupRequest request, SetupService service, CancellationToken ct) =>
            (await service.SaveAsync(id, request.Name, request.Slug, request.Description,
                request.RollingStockLibraryId, request.TrackPlanId, ct)).ToDto());
        setups.MapDelete("/{id:guid}", async (Guid id, SetupService service, CancellationToken ct) =>
        {
            await service.DeleteAsync(id, ct);
            return Results.NoContent();
        });

        // The current state is read straight from the context snapshot, without going through a
        // service call.
        api.MapGet("/active-setup", (IActiveSetupContext context) => context.Snapshot.ToDto());
        api.MapPut("/active-setup", async (ActivateSetupRequest request, ActiveSetupService service, CancellationToken ct) =>
        {
            // An omitted or zero SetupId in the body binds as Guid.Empty. It is rejected here as a
            // validation error, which the exception handler turns into a 400.
            if (request.SetupId == Guid.Empty)
            {
                throw new ContentValidationException("SetupId is required.");
            }
            return (await service.ActivateAsync(request.SetupId, ct)).ToDto();
        });
        // Deactivation returns the resulting snapshot, whose setup is then null.
        api.MapDelete("/active-setup", async (ActiveSetupService service, CancellationToken ct) =>
            (await service.DeactivateAsync(ct)).ToDto());
    }
}
