/*
 * Maps three POST endpoints under one digital-system route group. Each passes the route's GUID,
 * plus the JSON request body for preview and apply, to RollingStockImportService, and whatever the
 * service's task returns becomes the response.
 */
using PelroVik.Contracts;

namespace PelroVik.Server.Services;

/// <summary>Rolling-stock import from a digital system's roster, through its connected adapter
/// (under digital-systems/{id}/rolling-stock/, which UserPermissionsMiddleware grants to rolling-stock editors).</summary>
public static class RollingStockImportEndpoints
{
    public static void MapRollingStockImportEndpoints(this WebApplication app)
    {
        // The :guid constraint makes a non-GUID id fail route matching, so no handler runs with a
        // malformed id.
        var systems = app.MapGroup("/api/v1/digital-systems/{digitalSystemId:guid}");
        systems.MapPost("/connection-test", (Guid digitalSystemId, RollingStockImportService service, CancellationToken ct) =>
            service.TestConnectionAsync(digitalSystemId, ct));
        systems.MapPost("/rolling-stock/preview", (Guid digitalSystemId, RollingStockImportPreviewRequest request, RollingStockImportService service, CancellationToken ct) =>
            service.PreviewAsync(digitalSystemId, request.RollingStockLibraryId, ct));
        systems.MapPost("/rolling-stock/apply", (Guid digitalSystemId, RollingStockImportApplyRequest request, RollingStockImportService service, CancellationToken ct) =>
            service.ApplyAsync(digitalSystemId, request, ct));
    }
}
