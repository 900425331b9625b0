/*
 * Covers locomotive-database search with filters and facets, preview images, the country list, and
 * importing a database image onto a locomotive. The import test first creates a library and a
 * locomotive. It then imports and refreshes the image. Finally it overwrites the database's image
 * file on disk so that a second refresh picks up a changed picture.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PelroVik.Contracts;

namespace PelroVik.Server.Tests;

/// <summary>The central locomotive database, reached through the server's client and the stand-in in stubs/.</summary>
[Collection(ServerCollection.Name)]
public sealed class LocomotiveDatabaseTests(ServerFixture server)
{
    private HttpClient Client => server.Client;

    [Fact]
    public async Task SearchFiltersFacetsAndPreviews()
    {
        // Repeating vehicleType selects either type, so diesel and electric entries matching "BR"
        // in Germany come back in name order.
        var result = await Client.GetAsync("api/v1/locomotive-database/images?q=BR&country=DE&vehicleType=diesel&vehicleType=electric").ReadAsync();
        Assert.Equal(["BR 103", "BR 218"], result.GetProperty("items").EnumerateArray().Select(item => item.GetProperty("name").GetString()));
        Assert.Equal(2, result.GetProperty("total").GetInt32());
        // Each facet counts what the other filters leave: "steam" (BR 01) stays visible as a vehicle type to add.
        Assert.Contains(result.GetProperty("vehicleTypeFacets").EnumerateArray(), facet => facet.GetProperty("value").GetString() == "steam");
        var first = result.GetProperty("items")[0];
        var preview = first.GetProperty("previewImageUrl").GetString()!;
        // The ?v= query carries a version of the preview, so only the prefix is fixed here.
        Assert.StartsWith("/api/v1/locomotive-database/images/db-br-103/preview?v=", preview);
        // The URL is rooted at "/", so the slash is trimmed to resolve it against the client's
        // base address.
        using var image = await Client.GetAsync(preview.TrimStart('/'));
        image.EnsureSuccessStatusCode();
        Assert.Equal("image/png", image.Content.Headers.ContentType?.MediaType);
        // Country codes come back sorted.
        Assert.Equal(["AT", "CH", "DE", "FR"], (await Client.GetAsync("api/v1/locomotive-database/countries").ReadAsync()).EnumerateArray().Select(value => value.GetString()));
    }

    [Fact]
    public async Task ImageIsImportedAndRefreshedWhenTheDatabaseChangesIt()
    {
        var library = (await Client.PostAsJsonAsync("api/v1/rolling-stock-libraries", new ContentRequest(Api.Unique("Library"), "", "")).ReadAsync(HttpStatusCode.Created)).Id();
        var locomotive = (await Client.PostAsJsonAsync($"api/v1/rolling-stock-libraries/{library}/locomotives", new LocomotiveRequest { Name = "Re 460" }).ReadAsync(HttpStatusCode.Created)).Id();
        // "main" is the image key within the database entry sbb-re-460; the response records that
        // entry id and a SHA-256 of the picture.
        var imported = await Client.PostAsJsonAsync($"api/v1/locomotives/{locomotive}/images/from-lokdb", new LocomotiveDatabaseImageRequest("sbb-re-460", "main")).ReadAsync(HttpStatusCode.Created);
        var firstHash = imported.GetProperty("externalImageSha256").GetString();
        Assert.Equal("sbb-re-460", imported.GetProperty("externalDatabaseId").GetString());
        var refresh = $"api/v1/locomotives/{locomotive}/images/{imported.Id()}/refresh-from-lokdb";
        // Refreshing while the database picture is unchanged keeps the same hash.
        Assert.Equal(firstHash, (await Client.PutAsync(refresh, null).ReadAsync()).GetProperty("externalImageSha256").GetString());

        // The database publishes another picture under the same id and key.
        var images = Path.Combine(server.LocomotiveDatabaseData, "images");
        // Database images are files named id-key.png, so copying another entry's picture over
        // sbb-re-460-main.png changes what the refresh fetches.
        File.Copy(Path.Combine(images, "sbb-ae-66-main.png"), Path.Combine(images, "sbb-re-460-main.png"), overwrite: true);
        var refreshed = await Client.PutAsync(refresh, null).ReadAsync();
        Assert.NotEqual(firstHash, refreshed.GetProperty("externalImageSha256").GetString());

        Assert.Equal("not_found", await Client.PostAsJsonAsync($"api/v1/locomotives/{locomotive}/images/from-lokdb", new LocomotiveDatabaseImageRequest("no-such-entry")).CodeAsync(HttpStatusCode.NotFound));
        // An id such as "../etc" is rejected as a validation error rather than looked up.
        Assert.Equal("validation", await Client.PostAsJsonAsync($"api/v1/locomotives/{locomotive}/images/from-lokdb", new LocomotiveDatabaseImageRequest("../etc")).CodeAsync(HttpStatusCode.BadRequest));
    }
}
