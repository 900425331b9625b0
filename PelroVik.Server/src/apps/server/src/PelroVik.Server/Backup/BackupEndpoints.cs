using Microsoft.AspNetCore.Http.Features;
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Server.Users;

namespace PelroVik.Server.Backup;

public static class BackupEndpoints
{
    public static void MapBackupEndpoints(this WebApplication app)
    {
        // Every backup route is marked no-store and answers 503 until setup is initialized.
        var group = app.MapGroup("/api/v1/backups").AddEndpointFilter(async (context, next) =>
        {
            context.HttpContext.Response.Headers.CacheControl = "no-store";
            if (!context.HttpContext.RequestServices.GetRequiredService<IActiveSetupContext>().IsInitialized)
            {
                throw new ContentException(StatusCodes.Status503ServiceUnavailable, "unavailable", "Content initialization is not complete.");
            }

            return await next(context);
        });

        group.MapGet("/export", (BackupService service, TimeProvider clock, HttpContext context) => Results.Stream(output => service.ExportAsync(output, context.RequestAborted), "application/zip", $"pelrovik-backup-{clock.GetUtcNow():yyyyMMdd-HHmmss}.zip"));

        group.MapPost("/preview", async (HttpContext context, BackupService service, Microsoft.Extensions.Options.IOptions<BackupOptions> options) =>
        {
            // A missing Content-Length compares as false, so chunked uploads skip this early check
            // and rely on the body-size limit set below.
            if (context.Request.ContentLength > options.Value.MaxArchiveBytes)
            {
                throw new ContentException(StatusCodes.Status413PayloadTooLarge, "backup_too_large", "The backup exceeds the configured upload limit.");
            }

            var feature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
            // The feature becomes read-only once the body has started being read, and in that case
            // the server's existing limit stays in effect.
            if (feature is { IsReadOnly: false })
            {
                feature.MaxRequestBodySize = options.Value.MaxArchiveBytes;
            }

            return await service.PreviewAsync(context.Request.Body, UserAuthentication.Current(context).Id, context.RequestAborted);
        });

        group.MapPost("/restore", async (BackupRestoreRequest request, HttpContext context, BackupService service) =>
        {
            await service.RestoreAsync(request.Id, UserAuthentication.Current(context).Id, context.RequestAborted);
            // The cookie is removed only after RestoreAsync completes. A failed restore leaves the
            // session untouched.
            context.Response.Cookies.Delete("obralin-user-session");
            return new BackupRestoreResult(true);
        });
        group.MapDelete("/{id:guid}", (Guid id, HttpContext context, BackupService service) =>
        {
            service.Discard(id, UserAuthentication.Current(context).Id);
            return Results.NoContent();
        });
    }
}

public sealed class BackupMaintenanceMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, BackupService service)
    {
        // While a restore runs, only GET, HEAD and OPTIONS requests under /api pass. Paths outside
        // /api are not blocked.
        if (service.IsRestoring && context.Request.Path.StartsWithSegments("/api") && context.Request.Method is not ("GET" or "HEAD" or "OPTIONS"))
        {
            throw new ContentException(StatusCodes.Status409Conflict, "backup_busy", "A restore is in progress.");
        }

        await next(context);
    }
}

public sealed class BackupMaintenanceHubFilter(BackupService service) : Microsoft.AspNetCore.SignalR.IHubFilter
{
    public ValueTask<object?> InvokeMethodAsync(Microsoft.AspNetCore.SignalR.HubInvocationContext context, Func<Microsoft.AspNetCore.SignalR.HubInvocationContext, ValueTask<object?>> next)
    {
        // During a restore, only hub methods whose names start with "Get" are allowed. The match
        // is ordinal and case-sensitive.
        if (service.IsRestoring && !context.HubMethodName.StartsWith("Get", StringComparison.Ordinal))
        {
            throw new Microsoft.AspNetCore.SignalR.HubException("backup_busy");
        }

        return next(context);
    }
}
