using PelroVik.Contracts;

namespace PelroVik.Server.Sponsoring;

public static class SponsoringEndpoints
{
    public static void MapSponsoringEndpoints(this WebApplication app)
    {
        // Every sponsoring response is marked no-store, so a licence change is not hidden by a
        // cached answer.
        var group = app.MapGroup("/api/v1/sponsoring").AddEndpointFilter(async (context, next) =>
        {
            context.HttpContext.Response.Headers.CacheControl = "no-store";
            return await next(context);
        });

        // The empty pattern maps /api/v1/sponsoring itself.
        group.MapGet("", (SponsoringService service) => service.Current());
        group.MapGet("/license", (SponsoringService service) => service.AdminStatus());
        group.MapPut("/license", (SponsoringLicenseRequest request, SponsoringService service, CancellationToken ct) => service.EnterAsync(request, ct));
        group.MapDelete("/license", async (SponsoringService service, CancellationToken ct) =>
        {
            await service.RemoveAsync(ct);
            return Results.NoContent();
        });
    }
}
