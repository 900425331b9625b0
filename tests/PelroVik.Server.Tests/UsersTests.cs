/*
 * Exercises user management and sign-in over HTTP: creating users with and without a password,
 * signing in, permission checks, the request-origin check on changes, a password change ending
 * sessions, logout, and validation of user requests. The fixture's Admin client makes the
 * administrative calls while a fresh client from CreateClient acts as the user, each with its own
 * cookies. Names carry a random suffix so runs against the shared database do not collide, and the
 * two tests that create a user delete it at their end.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PelroVik.Contracts;

namespace PelroVik.Server.Tests;

[Collection(ServerCollection.Name)]
public sealed class UsersTests(ServerFixture server)
{
    /// <summary>
    /// Error bodies are JSON objects with a code string; status and code are checked together.
    /// </summary>
    private static async Task AssertErrorAsync(HttpResponseMessage response, HttpStatusCode status, string code)
    {
        Assert.Equal(status, response.StatusCode);
        Assert.Equal(code, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
    }

    [Fact]
    public async Task UserSignsInWithItsPasswordAndOnlyGetsItsPermissions()
    {
        var name = "Driver " + Guid.NewGuid().ToString("N")[..8];
        // Only EditRollingStock is set; every other permission keeps its default, and the later
        // 403s on track plans and the user list depend on that.
        var permissions = new UserPermissionsDto(EditRollingStock: true);
        // Action set with a password stores it, so the created user reports HasPassword true.
        using var created = await server.Client.PostAsJsonAsync("api/v1/users", new UserRequest(name, permissions, "set", "first secret"));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var user = (await created.Content.ReadFromJsonAsync<UserDto>())!;
        Assert.Equal((true, permissions), (user.HasPassword, user.Permissions));
        // The login list must hold an entry equal to one built from the new id, the name and true.
        Assert.Contains(await server.Client.GetFromJsonAsync<LoginUserDto[]>("api/v1/login-users") ?? [], item => item == new LoginUserDto(user.Id, name, true));

        using var client = server.CreateClient();
        // A wrong password gives 401 invalid_login; the right one then puts the session cookie in
        // this client's container.
        using (var wrong = await client.PostAsJsonAsync("api/v1/session", new UserLoginRequest(user.Id, "guess")))
            await AssertErrorAsync(wrong, HttpStatusCode.Unauthorized, "invalid_login");
        (await client.PostAsJsonAsync("api/v1/session", new UserLoginRequest(user.Id, "first secret"))).EnsureSuccessStatusCode();
        // The session endpoint names this user, so the cookie is carried on the next request.
        Assert.Equal(user.Id, (await client.GetFromJsonAsync<UserSessionDto>("api/v1/session"))!.User.Id);

        // EditRollingStock covers neither creating a track plan nor listing users, so both give
        // 403 permission_denied.
        using (var plan = await client.PostAsJsonAsync("api/v1/track-plans", new ContentRequest("Plan", "plan-" + user.Id.ToString("N"), "")))
            await AssertErrorAsync(plan, HttpStatusCode.Forbidden, "permission_denied");
        using (var users = await client.GetAsync("api/v1/users"))
            await AssertErrorAsync(users, HttpStatusCode.Forbidden, "permission_denied");
        using (var foreign = new HttpRequestMessage(HttpMethod.Delete, "api/v1/session"))
        {
            // Changes must come from the web client (its request header), not from another site.
            foreign.Headers.Add("Sec-Fetch-Site", "cross-site");
            // The client still sends the web-client header, yet the cross-site Sec-Fetch-Site
            // value alone brings 403 request_origin.
            await AssertErrorAsync(await client.SendAsync(foreign), HttpStatusCode.Forbidden, "request_origin");
        }

        // A new password ends the user's sessions.
        (await server.Client.PutAsJsonAsync($"api/v1/users/{user.Id}", new UserRequest(name, permissions, "set", "second secret"))).EnsureSuccessStatusCode();
        // The session GET still succeeds, but its User is null, so the old cookie no longer signs
        // anyone in.
        Assert.Null((await client.GetFromJsonAsync<UserSessionDto>("api/v1/session"))!.User);

        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.DeleteAsync($"api/v1/users/{user.Id}")).StatusCode);
        // After deletion even the current password fails, with the same invalid_login code as a
        // wrong password.
        using (var gone = await client.PostAsJsonAsync("api/v1/session", new UserLoginRequest(user.Id, "second secret")))
            await AssertErrorAsync(gone, HttpStatusCode.Unauthorized, "invalid_login");
    }

    [Fact]
    public async Task LogoutEndsTheSessionAndUsersWithoutPasswordSignInByName()
    {
        // Given only a name and permissions, the user gets no password and signs in with its id
        // alone.
        using var created = await server.Client.PostAsJsonAsync("api/v1/users", new UserRequest("Guest " + Guid.NewGuid().ToString("N")[..8], new UserPermissionsDto()));
        var user = (await created.Content.ReadFromJsonAsync<UserDto>())!;
        Assert.False(user.HasPassword);
        using var client = server.CreateClient();
        (await client.PostAsJsonAsync("api/v1/session", new UserLoginRequest(user.Id))).EnsureSuccessStatusCode();
        Assert.NotNull((await client.GetFromJsonAsync<UserSessionDto>("api/v1/session"))!.User);
        // DELETE on the session answers 204, after which the cookie this client keeps shows no
        // user.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("api/v1/session")).StatusCode);
        Assert.Null((await client.GetFromJsonAsync<UserSessionDto>("api/v1/session"))!.User);
        (await server.Client.DeleteAsync($"api/v1/users/{user.Id}")).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A blank name fails as invalid_user; set with an empty password and reset with none both fail
    /// as invalid_password.
    /// </summary>
    [Theory]
    [InlineData(" ", "keep", null, "invalid_user")]
    [InlineData("Someone", "set", "", "invalid_password")]
    [InlineData("Someone", "reset", null, "invalid_password")]
    public async Task InvalidUserRequestsAreRefused(string name, string passwordAction, string? password, string code)
    {
        using var response = await server.Client.PostAsJsonAsync("api/v1/users", new UserRequest(name, new UserPermissionsDto(), passwordAction, password));
        // Each refused request comes back as 400 with the code from its data row.
        await AssertErrorAsync(response, HttpStatusCode.BadRequest, code);
    }
}
