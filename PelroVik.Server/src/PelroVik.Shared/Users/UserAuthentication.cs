/*
 * Authenticates requests from a session cookie. A token of 64 hex characters is hashed and looked
 * up through the repository at the clock's current UTC time. A matching user is stored in the
 * request items and wrapped in a ticket that carries id and name claims. Current reads that stored
 * user back.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using PelroVik.Application;
using PelroVik.Domain;

namespace PelroVik.Server.Users;

public sealed class UserAuthentication(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
    IUserRepository repository, TimeProvider clock) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "ObraLinUser";
    public const string UserItem = "ObraLinWebUser";
    private readonly IUserRepository _repository = repository;
    private readonly TimeProvider _clock = clock;

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // Missing or malformed cookies are rejected before hashing or any repository call, and
        // NoResult leaves the request anonymous instead of failing it.
        if(!Request.Cookies.TryGetValue("obralin-user-session", out string? token) || token.Length != 64 || !token.All(Uri.IsHexDigit))
            return AuthenticateResult.NoResult();
        WebUser? user = await _repository.FindSessionAsync(UserService.HashToken(token), _clock.GetUtcNow(), Context.RequestAborted);
        if(user is null)
            return AuthenticateResult.NoResult();
        Context.Items[UserItem] = user;
        ClaimsIdentity identity = new([new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()), new Claim(ClaimTypes.Name, user.Name)], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }
    /// <summary>
    /// The as cast yields null when no WebUser was stored for this request.
    /// </summary>
    public static WebUser? Current(HttpContext context) => context.Items[UserItem] as WebUser;
}
