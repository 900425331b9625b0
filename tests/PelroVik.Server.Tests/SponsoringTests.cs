/*
 * Checks that a sponsoring licence whose signature does not verify never turns sponsoring on,
 * whether it arrives through the licence endpoint or is already stored in the database. Both tests
 * use the fixture's one server and database, so the second test deletes the stored licence in a
 * finally block, leaving the state none for whatever runs next.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using PelroVik.Contracts;
using PelroVik.Server.Sponsoring;

namespace PelroVik.Server.Tests;

[Collection(ServerCollection.Name)]
public sealed class SponsoringTests(ServerFixture server)
{
    /// <summary>A licence in the verified form, signed by a key that is not the project's.</summary>
    private static string ForgedLicence()
    {
        // The key is made here and thrown away, so the signature is genuine ECDSA over the payload
        // yet made with a key the server does not hold.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Tier gold and an expiry a year ahead keep the payload itself acceptable, so the
        // signature is the only thing wrong with it.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { tier = "gold", sponsorName = "Forged", validUntil = DateTimeOffset.UtcNow.AddYears(1) });
        // The form is base64url of the JSON bytes, a dot, then base64url of the SHA-256 ECDSA
        // signature over those same bytes.
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(key.SignData(payload, HashAlgorithmName.SHA256));
    }

    [Fact]
    public async Task EnteredLicenceThatDoesNotVerifyIsRefusedAndNotStored()
    {
        var status = (await server.Client.GetFromJsonAsync<SponsoringDto>("api/v1/sponsoring"))!;
        // With no licence, sponsoring is off and tier and badge are null; the tuple checks all
        // four fields in one assertion.
        Assert.Equal((false, null, null, false), (status.IsSponsored, status.Tier, status.Badge, status.IsExpired));

        using var anonymous = server.CreateClient();
        // A fresh client has no session cookie, so entering a licence is refused with 401.
        using (var refused = await anonymous.PutAsJsonAsync("api/v1/sponsoring/license", new SponsoringLicenseRequest(ForgedLicence())))
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

        using var entered = await server.Client.PutAsJsonAsync("api/v1/sponsoring/license", new SponsoringLicenseRequest(ForgedLicence()));
        var result = (await entered.Content.ReadFromJsonAsync<SponsoringLicenseResult>())!;
        // Signed in as Admin, the answer is state invalid with Saved false and sponsoring still
        // off.
        Assert.Equal(("invalid", false, false), (result.State, result.Saved, result.Sponsoring.IsSponsored));
        // The admin status stays none and the public endpoint stays unsponsored, so the refused
        // licence was not kept.
        Assert.Equal("none", (await server.Client.GetFromJsonAsync<SponsoringAdminStatus>("api/v1/sponsoring/license"))!.State);
        Assert.False((await server.Client.GetFromJsonAsync<SponsoringDto>("api/v1/sponsoring"))!.IsSponsored);
    }

    [Fact]
    public async Task StoredLicenceThatDoesNotVerifyLeavesSponsoringInactive()
    {
        await using (var connection = new MySqlConnection(server.ConnectionString))
        {
            await connection.OpenAsync();
            // Writes the forged licence straight into system_settings, past the endpoint's check;
            // ON DUPLICATE KEY UPDATE lets the insert work whether or not the key already has a
            // row.
            await using var command = new MySqlCommand("INSERT INTO system_settings (setting_key, setting_value, updated_at_utc) VALUES ('sponsoring_license', @license, UTC_TIMESTAMP(6)) ON DUPLICATE KEY UPDATE setting_value=@license", connection);
            command.Parameters.AddWithValue("license", ForgedLicence());
            await command.ExecuteNonQueryAsync();
        }
        var service = server.Services.GetRequiredService<SponsoringService>();
        try
        {
            // Makes the service read the stored row now, so the forged value goes through the load
            // path.
            await service.RestoreAsync(CancellationToken.None);
            Assert.Equal("invalid", (await server.Client.GetFromJsonAsync<SponsoringAdminStatus>("api/v1/sponsoring/license"))!.State);
            Assert.False(service.Current().IsSponsored);
        }
        finally
        {
            // Runs even when an assertion fails, so the forged row does not stay in the shared
            // database.
            Assert.Equal(HttpStatusCode.NoContent, (await server.Client.DeleteAsync("api/v1/sponsoring/license")).StatusCode);
        }
        // The service reports none without another RestoreAsync, so the DELETE also clears its
        // in-memory state.
        Assert.Equal("none", service.AdminStatus().State);
    }
}
