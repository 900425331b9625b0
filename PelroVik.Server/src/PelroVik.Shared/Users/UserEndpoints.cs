/*
 * Registers the user and session API under /api/v1, and a group filter marks every response
 * no-store. Session POST logs in under the user-login rate limit, DELETE logs out, and GET reports
 * the user stored by UserAuthentication or null. User creation and update share SaveAsync, where a
 * null id means create.
 */
using Microsoft.AspNetCore.Http;
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Domain;

namespace PelroVik.Server.Users;

public static class UserEndpoints
{
    public static void MapUserEndpoints(this Microsoft.AspNetCore.Builder.WebApplication app)
    {
        var routes = app.MapGroup("/api/v1");
        // The header is set before next runs, so it covers every endpoint in the group.
        routes.AddEndpointFilter(async (context, next) => { context.HttpContext.Response.Headers.CacheControl = "no-store"; return await next(context); });
        routes.MapGet("/login-users", async (UserService users, CancellationToken ct) =>
            (await users.ListAsync(ct)).Select(u => new LoginUserDto(u.Id, u.Name, u.PasswordHash is not null)));
        routes.MapGet("/session", (HttpContext context) => new UserSessionDto(UserAuthentication.Current(context) is { } user ? UserService.ToDto(user) : null));
        routes.MapPost("/session", async (HttpContext context, UserLoginRequest request, UserService users, CancellationToken ct) => new UserSessionDto(await users.LoginAsync(context, request, ct))).RequireRateLimiting("user-login");
        routes.MapDelete("/session", async (HttpContext context, UserService users, CancellationToken ct) => { await users.LogoutAsync(context, ct); return Results.NoContent(); });
        routes.MapGet("/users", async (UserService users, CancellationToken ct) => (await users.ListAsync(ct)).Select(UserService.ToDto));
        // The saved dto's id forms the Location header of the 201 response.
        routes.MapPost("/users", async (UserRequest request, UserService users, CancellationToken ct) => { var dto = await users.SaveAsync(null, request, ct); return Results.Created($"/api/v1/users/{dto.Id}", dto); });
        routes.MapPut("/users/{id:guid}", (Guid id, UserRequest request, UserService users, CancellationToken ct) => users.SaveAsync(id, request, ct));
        routes.MapDelete("/users/{id:guid}", async (Guid id, UserService users, CancellationToken ct) => { await users.DeleteAsync(id, ct); return Results.NoContent(); });
    }
}
