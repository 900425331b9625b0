/*
 * Exposes HTTP GET and PUT for one track panel's elements, translating between request/response
 * contracts and domain objects. Both routes share a filter that refuses work until content
 * initialization is complete. PUT validates the body, builds domain elements and saves them
 * against an expected revision through TrackElementService.
 */
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Domain;

namespace PelroVik.Server.Services;

public static class TrackElementEndpoints
{
    /// <summary>
    /// Copies every field of each element into the contract shape, turning the element type into
    /// its string key. An absent feedback binding or flex geometry stays null.
    /// </summary>
    public static TrackPanelDrawingDto ToDto(this TrackPanelDrawing value) => new(value.TrackPanelId, value.TrackPlanId, value.Revision, value.Elements.Select(e => new TrackElementDto(new TrackElementRequest(e.Id, RollingStockValues.Key(e.ElementType), e.X, e.Y, e.Rotation, e.Width, e.Height, e.Layer, e.SortOrder, e.AccessoryId, e.AccessoryRouteId, e.TargetTrackPanelId, new TrackGraphicConfiguration(e.Configuration.Label, e.Configuration.Variant, e.Configuration.ShowLabel, e.Configuration.Feedback is null ? null : new PelroVik.Contracts.TrackFeedbackBinding(e.Configuration.Feedback.ModuleReference, e.Configuration.Feedback.Port, e.Configuration.Feedback.Inverted, e.Configuration.Feedback.SystemIndex, e.Configuration.Feedback.Addressing), e.Configuration.RailScale, e.Configuration.Flex is null ? null : new PelroVik.Contracts.TrackFlexGeometry(e.Configuration.Flex.StartX, e.Configuration.Flex.StartY, e.Configuration.Flex.Control1X, e.Configuration.Flex.Control1Y, e.Configuration.Flex.Control2X, e.Configuration.Flex.Control2Y, e.Configuration.Flex.EndX, e.Configuration.Flex.EndY), e.Configuration.LabelOffsetX, e.Configuration.LabelOffsetY)), e.CreatedAtUtc, e.UpdatedAtUtc)).ToArray());

    public static void MapTrackElementEndpoints(this Microsoft.AspNetCore.Builder.WebApplication app)
    {
        var group = app.MapGroup("/api/v1/track-panels/{panelId:guid}/elements");
        // Runs before both endpoints. While content is uninitialized it throws a ContentException
        // carrying 503; otherwise it marks the response no-store so caches keep no copy of panel
        // state.
        group.AddEndpointFilter(async (context, next) => { if (!context.HttpContext.RequestServices.GetRequiredService<IActiveSetupContext>().IsInitialized) throw new ContentException(503, "unavailable", "Content initialization is not complete."); context.HttpContext.Response.Headers.CacheControl = "no-store"; return await next(context); });
        group.MapGet("", async (Guid panelId, TrackElementService service, CancellationToken ct) => (await service.GetAsync(panelId, ct)).ToDto());
        group.MapPut("", async (Guid panelId, SaveTrackPanelRequest body, TrackElementService service, CancellationToken ct) =>
        {
            // An empty array passes. A null list, any null entry or an ExpectedRevision of -1 is
            // rejected, while 0 is accepted.
            if (body.Elements is null || body.Elements.Any(e => e is null) || body.ExpectedRevision < 0) throw new ContentValidationException("Elements and a nonnegative expected revision are required.");
            // Each element takes the panel id from the route, not from the body. A missing
            // configuration falls back to an empty label, variant "normal", label shown and zero
            // offsets. Both timestamps are passed as default.
            var elements = body.Elements.Select(e => new TrackElement(e.Id, panelId, RollingStockValues.Parse<TrackElementType>(e.ElementType), e.X, e.Y, e.Rotation, e.Width, e.Height, e.Layer, e.SortOrder, e.AccessoryId, e.AccessoryRouteId, e.TargetTrackPanelId, new TrackElementConfiguration(e.Configuration?.Label ?? "", e.Configuration?.Variant ?? "normal", e.Configuration?.ShowLabel ?? true, e.Configuration?.Feedback is null ? null : new PelroVik.Domain.TrackFeedbackBinding(e.Configuration.Feedback.ModuleReference, e.Configuration.Feedback.Port, e.Configuration.Feedback.Inverted, e.Configuration.Feedback.SystemIndex, e.Configuration.Feedback.Addressing), e.Configuration?.RailScale, e.Configuration?.Flex is null ? null : new PelroVik.Domain.TrackFlexGeometry(e.Configuration.Flex.StartX, e.Configuration.Flex.StartY, e.Configuration.Flex.Control1X, e.Configuration.Flex.Control1Y, e.Configuration.Flex.Control2X, e.Configuration.Flex.Control2Y, e.Configuration.Flex.EndX, e.Configuration.Flex.EndY), e.Configuration?.LabelOffsetX ?? 0, e.Configuration?.LabelOffsetY ?? 0), default, default)).ToArray();
            // The saved drawing returned by the service is mapped back through ToDto for the
            // response.
            return (await service.SaveAsync(panelId, body.ExpectedRevision, elements, ct)).ToDto();
        });
    }
}
