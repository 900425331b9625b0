/*
 * Checks media handling both through the running server and directly on FileSystemMediaStorage.
 * Image builds single-colour test pictures of a chosen size and format.
 * UploadLocomotiveImageAsync, which other tests also use, creates a locomotive in the first listed
 * library and uploads a 1200×600 PNG to it. The HTTP tests confirm that uploads are stored and
 * served as WebP with thumbnails and that function icons follow their own format and size rules.
 * The theory builds a storage with small limits in a throwaway temp directory to reach each
 * refusal.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Server.Media;
using SkiaSharp;

namespace PelroVik.Server.Tests;

[Collection(ServerCollection.Name)]
public sealed class MediaTests(ServerFixture server)
{
    /// <summary>
    /// Encodes a bitmap filled with SteelBlue in the requested format; the quality of 90 matters
    /// only for lossy formats.
    /// </summary>
    internal static byte[] Image(int width, int height, SKEncodedImageFormat format = SKEncodedImageFormat.Png)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.SteelBlue);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(format, 90);
        return data.ToArray();
    }

    internal static async Task<MediaDto> UploadLocomotiveImageAsync(HttpClient client, string name)
    {
        // Takes whichever library the server lists first, so at least one library must already
        // exist.
        var library = (await client.GetFromJsonAsync<LibraryDto[]>("api/v1/rolling-stock-libraries"))![0];
        using var created = await client.PostAsJsonAsync($"api/v1/rolling-stock-libraries/{library.Id}/locomotives", new LocomotiveRequest { Name = name });
        created.EnsureSuccessStatusCode();
        var locomotive = (await created.Content.ReadFromJsonAsync<LocomotiveDto>())!;
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(Image(1200, 600));
        file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        form.Add(file, "file", "photo.png");
        using var uploaded = await client.PostAsync($"api/v1/locomotives/{locomotive.Id}/images", form);
        Assert.Equal(HttpStatusCode.Created, uploaded.StatusCode);
        return (await uploaded.Content.ReadFromJsonAsync<MediaDto>())!;
    }

    [Fact]
    public async Task LocomotiveImageIsStoredAsWebpWithAThumbnail()
    {
        var media = await UploadLocomotiveImageAsync(server.Client, "Image test " + Guid.NewGuid().ToString("N")[..8]);
        // The stored file is converted to WebP, keeps its 1200×600 size and remembers the uploaded
        // file name.
        Assert.Equal(("image/webp", 1200, 600, "photo.png"), (media.ContentType, media.Width, media.Height, media.OriginalFileName));
        // The thumbnail scales 1200×600 down to 480×240, keeping the 2:1 aspect ratio.
        foreach (var (url, width, height) in new[] { (media.Url, 1200, 600), (media.ThumbnailUrl, 480, 240) })
        {
            var bytes = await server.Client.GetByteArrayAsync(url.TrimStart('/'));
            // SKCodec reads the encoded header, giving the real format and dimensions of the bytes
            // the server sent.
            using var codec = SKCodec.Create(new MemoryStream(bytes));
            Assert.Equal((SKEncodedImageFormat.Webp, width, height), (codec.EncodedFormat, codec.Info.Width, codec.Info.Height));
        }
        var limits = await server.Client.GetFromJsonAsync<MediaLimitsDto>("api/v1/media/limits");
        // The limits endpoint reports the server's configured values, compared here as one whole
        // record.
        Assert.Equal(new MediaLimitsDto(10485760, 1048576, 8192, 16777216), limits);
    }

    [Fact]
    public async Task FunctionIconUploadIsListedServedAndUsable()
    {
        var library = (await server.Client.GetFromJsonAsync<LibraryDto[]>("api/v1/rolling-stock-libraries"))![0];
        var path = $"api/v1/rolling-stock-libraries/{library.Id}/function-icons";
        // Posts one file under the form field "file"; its name "icon" has no extension, so the
        // name gives no hint of the format.
        async Task<HttpResponseMessage> Post(byte[] bytes, string type)
        {
            using var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentType = new MediaTypeHeaderValue(type);
            form.Add(file, "file", "icon");
            return await server.Client.PostAsync(path, form);
        }
        var icon = (await Post(Image(64, 64), "image/png").ReadAsync(HttpStatusCode.Created)).Id();
        var listed = (await server.Client.GetFromJsonAsync<MediaDto[]>(path))!.Single(i => i.Id == icon);
        using (var codec = SKCodec.Create(new MemoryStream(await server.Client.GetByteArrayAsync(listed.Url.TrimStart('/')))))
            Assert.Equal(SKEncodedImageFormat.Webp, codec.EncodedFormat);
        var locomotive = await server.Client.PostAsJsonAsync($"api/v1/rolling-stock-libraries/{library.Id}/locomotives", new LocomotiveRequest { Name = Api.Unique("Icon test") }).ReadAsync(HttpStatusCode.Created);
        // A custom icon is referenced by CustomIconId, with IconType "custom" and no IconKey.
        await server.Client.PostAsJsonAsync($"api/v1/locomotives/{locomotive.Id()}/functions", new FunctionRequest { Name = "Horn", IconType = "custom", IconKey = null!, CustomIconId = icon }).ReadAsync(HttpStatusCode.Created);
        // Icons are PNG or WebP only and have their own, smaller byte limit.
        Assert.Equal("invalid_image", await Post(Image(64, 64, SKEncodedImageFormat.Jpeg), "image/jpeg").CodeAsync(HttpStatusCode.BadRequest));
        // 2 << 20 is 2,097,152 zero bytes declared as PNG; the size check answers 413
        // media_too_large even though the bytes are no image.
        Assert.Equal("media_too_large", await Post(new byte[2 << 20], "image/png").CodeAsync(HttpStatusCode.RequestEntityTooLarge));
    }

    /// <summary>
    /// Each case uses a storage with MaxDimension 128 and MaxPixels 6400: 64×32 is 2048 pixels and
    /// passes, 200 exceeds 128 on one side, 90×90 is 8100 pixels, and maxBytes 100 is too small
    /// even for the small PNG.
    /// </summary>
    [Theory]
    [InlineData(64, 32, "image/png", false, 201)]   // accepted
    [InlineData(64, 32, "image/png", false, 413, 100)] // over the byte limit
    [InlineData(200, 32, "image/png", false, 400)]  // wider than MaxDimension
    [InlineData(90, 90, "image/png", false, 400)]   // more than MaxPixels
    [InlineData(64, 32, "image/jpeg", false, 400)]  // declared type differs from the content
    [InlineData(64, 32, "image/gif", false, 400)]   // type not accepted
    [InlineData(64, 32, "image/jpeg", true, 400, 0, SKEncodedImageFormat.Jpeg)] // icons are PNG or WebP only
    public async Task StorageEnforcesTheMediaLimits(int width, int height, string contentType, bool icon, int status, long maxBytes = 0, SKEncodedImageFormat format = SKEncodedImageFormat.Png)
    {
        // A fresh directory per case keeps stored files apart; the finally block removes it again.
        var root = Path.Combine(Path.GetTempPath(), "pelrovik-media-" + Guid.NewGuid().ToString("N"));
        try
        {
            // A maxBytes of 0 leaves the locomotive limit at 1 << 20, that is 1,048,576 bytes.
            var storage = new FileSystemMediaStorage(Options.Create(new MediaOptions
            {
                RootPath = root, LocomotiveImageMaxBytes = maxBytes > 0 ? maxBytes : 1 << 20, FunctionIconMaxBytes = 1 << 20, MaxDimension = 128, MaxPixels = 6400
            }));
            var bytes = Image(width, height, format);
            if (status == 201)
            {
                // Only the success case stores; it checks that a thumbnail opens, deletes the
                // media and expects OpenRead to return null for the deleted key.
                var data = await storage.StoreAsync(new MemoryStream(bytes), bytes.Length, contentType, "a.png", icon, CancellationToken.None);
                using var thumbnail = storage.OpenRead(data.StorageKey, true);
                Assert.NotNull(thumbnail);
                await storage.DeleteAsync(data.StorageKey, CancellationToken.None);
                Assert.Null(storage.OpenRead(data.StorageKey, false));
                return;
            }
            var error = await Assert.ThrowsAsync<ContentException>(() => storage.StoreAsync(new MemoryStream(bytes), bytes.Length, contentType, "a", icon, CancellationToken.None));
            // Cases with status 413 must carry media_too_large and every 400 case invalid_image.
            Assert.Equal((status, status == 413 ? "media_too_large" : "invalid_image"), (error.Status, error.Code));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
