using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Domain;

namespace PelroVik.Server.Users;

public sealed class UserService(IUserRepository repository, IPasswordHasher<WebUser> hasher, TimeProvider clock)
{
    public const string SessionCookie = "obralin-user-session";
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromDays(30);
    private readonly IUserRepository _repository = repository;
    private readonly IPasswordHasher<WebUser> _hasher = hasher;
    private readonly TimeProvider _clock = clock;

    public Task<IReadOnlyList<WebUser>> ListAsync(CancellationToken ct) => _repository.ListAsync(ct);

    /// <summary>Sessions are stored by the SHA-256 of their token only.</summary>
    public static string HashToken(string token) => Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(token.ToLowerInvariant())));

    public static UserDto ToDto(WebUser user) => new(user.Id, user.Name, user.PasswordHash is not null,
        new UserPermissionsDto(user.EditRollingStock, user.EditTrackPlans, user.EditSystemSettings, user.EditSetups, user.ActivateSetups));

    public async Task<UserDto> LoginAsync(HttpContext context, UserLoginRequest request, CancellationToken ct)
    {
        WebUser user = await _repository.GetAsync(request.UserId, ct) ?? throw InvalidLogin();
        // A user without a password signs in by name; otherwise the password must match its hash.
        if(user.PasswordHash is not null && (string.IsNullOrEmpty(request.Password) || _hasher.VerifyHashedPassword(user, user.PasswordHash, request.Password) == PasswordVerificationResult.Failed))
            throw InvalidLogin();
        // Ends this browser's current session before a new one is issued.
        await LogoutAsync(context, ct);
        // 64 hex characters hold 32 random bytes. LogoutAsync accepts only this exact format.
        string token = RandomNumberGenerator.GetHexString(64, lowercase: true);
        DateTimeOffset expires = _clock.GetUtcNow() + SessionLifetime;
        // The session is tied to the user's version as read above. A false result means the user
        // changed in between, and the answer is 409.
        if(!await _repository.CreateSessionAsync(HashToken(token), user.Id, user.Version, expires, ct))
            throw new ContentException(409, "conflict", "The user changed. Sign in again.");
        // The cookie is Secure only on HTTPS requests and expires together with the stored
        // session.
        context.Response.Cookies.Append(SessionCookie, token, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Secure = context.Request.IsHttps,
            Path = "/",
            Expires = expires,
            IsEssential = true
        });
        return ToDto(user);
    }

    public async Task LogoutAsync(HttpContext context, CancellationToken ct)
    {
        // A cookie in the wrong format is never looked up, but it is still deleted.
        if(context.Request.Cookies.TryGetValue(SessionCookie, out string? token) && token.Length == 64 && token.All(Uri.IsHexDigit))
            await _repository.DeleteSessionAsync(HashToken(token), ct);
        context.Response.Cookies.Delete(SessionCookie);
    }

    public async Task<UserDto> SaveAsync(Guid? id, UserRequest request, CancellationToken ct)
    {
        string name = request.Name?.Trim() ?? "";
        // The trimmed name must have 1 to 120 characters.
        if(name.Length is < 1 or > 120 || request.Permissions is null)
            throw new ContentException(400, "invalid_user", "Enter a name of at most 120 characters and the user's permissions.");
        if(request.PasswordAction is not ("keep" or "set" or "clear") || request.PasswordAction == "set" && string.IsNullOrEmpty(request.Password))
            throw new ContentException(400, "invalid_password", "Enter a password, or keep or clear the current one.");
        // An unknown id is reported as missing. A null id creates a new user with a version-7 Guid
        // and Version 1.
        WebUser? existing = id is { } key ? await _repository.GetAsync(key, ct) ?? throw ContentException.Missing() : null;
        UserPermissionsDto permissions = request.Permissions;
        // The existing password hash is kept unless the action is "set" or "clear".
        WebUser user = new(existing?.Id ?? Guid.CreateVersion7(), name, existing?.PasswordHash!, permissions.EditRollingStock, permissions.EditTrackPlans,
            permissions.EditSystemSettings, permissions.EditSetups, permissions.ActivateSetups, existing?.Version ?? 1);
        user = request.PasswordAction switch
        {
            "set" => user with { PasswordHash = _hasher.HashPassword(user, request.Password!) },
            "clear" => user with { PasswordHash = null! },
            _ => user
        };
        // A changed or removed password ends the user's other sessions.
        return ToDto(await _repository.SaveAsync(user, existing is null, existing is not null && request.PasswordAction != "keep", ct));
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct)
    {
        // Checked first so that deleting an unknown id answers as missing.
        _ = await _repository.GetAsync(id, ct) ?? throw ContentException.Missing();
        await _repository.DeleteAsync(id, ct);
    }

    private static ContentException InvalidLogin() => new(401, "invalid_login", "The user or password is not correct.");
}
