/*
 * Enforces per-request permissions ahead of the rest of the pipeline. Required maps the method and
 * path to a permission, or to null for paths outside /api/v1, reads, session and login-users
 * calls, and locomotive favorites. InvokeAsync needs the user stored by UserAuthentication,
 * answering 401 without one and 403 without the permission. Protected writes and session writes
 * must also send X-ObraLin-Request: Web and must not be cross-site.
 */
using Microsoft.AspNetCore.Http;
using PelroVik.Application;
using PelroVik.Contracts;

namespace PelroVik.Server.Users;

public sealed class UserPermissionsMiddleware(RequestDelegate next)
{
    private readonly RequestDelegate _next = next;

    public static string? Required(string method, string path)
    {
        // The path is lowercased and trimmed, so /API/V1/Locomotives/42/Favorite/ yields [api, v1,
        // locomotives, 42, favorite], which is five parts.
        string[] parts = path.Trim('/').ToLowerInvariant().Split('/');
        if(parts.Length < 3 || parts[0] != "api" || parts[1] != "v1")
            return null;
        string resource = parts[2];
        // This check runs before the read exemption, so even GET on users or backups needs
        // system-settings.edit.
        if(resource is "users" or "backups" || resource == "sponsoring" && parts.Length > 3 && parts[3] == "license")
            return "system-settings.edit";
        if((method is "GET" or "HEAD" or "OPTIONS") || resource is "session" or "login-users")
            return null;
        if(resource == "locomotives" && parts.Length == 5 && parts[4] == "favorite")
            return null;
        if(resource == "setups")
            return "setups.edit";
        if(resource == "active-setup")
            return "setups.activate";
        if(resource is "locomotives" or "rolling-stock-libraries" or "function-templates" || resource == "digital-systems" && parts.Length > 4 && parts[4] == "rolling-stock")
            return "rolling-stock.edit";
        if(resource is "track-plans" or "track-panels" or "accessories" or "accessory-routes")
            return "track-plans.edit";
        // Any other write falls back to the broadest permission.
        return "system-settings.edit";
    }
    public async Task InvokeAsync(HttpContext context)
    {
        string? permission = Required(context.Request.Method, context.Request.Path.Value ?? "");
        bool mutation = context.Request.Path.StartsWithSegments("/api/v1/session") && context.Request.Method is not "GET" and not "HEAD" and not "OPTIONS";
        if(permission is not null)
        {
            var user = UserAuthentication.Current(context) ?? throw new ContentException(401, "login_required", "Sign in to continue.");
            if(!UserService.ToDto(user).Permissions.Allows(permission))
                throw new ContentException(403, "permission_denied", "This user does not have the required permission.");
        }
        // A missing custom header fails this check, while a missing Sec-Fetch-Site header passes
        // it.
        if((permission is not null || mutation) && context.Request.Method is not "GET" and not "HEAD" and not "OPTIONS" && (context.Request.Headers["X-ObraLin-Request"] != "Web" || context.Request.Headers["Sec-Fetch-Site"] == "cross-site"))
            throw new ContentException(403, "request_origin", "The request origin could not be verified.");
        await _next(context);
    }
}
