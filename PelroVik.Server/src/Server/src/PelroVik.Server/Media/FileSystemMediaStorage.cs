using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using PelroVik.Application;
using SkiaSharp;

namespace PelroVik.Server.Media;

public sealed partial class FileSystemMediaStorage : IMediaStorage
{
    private readonly MediaOptions limits;
    private readonly string root;

    public FileSystemMediaStorage(IOptions<MediaOptions> options)
    {
        limits = options.Value;
        root = Path.GetFullPath(options.Value.RootPath);
    }

    public async Task<PelroVik.Domain.MediaData> StoreAsync(Stream input, long length, string contentType, string originalFileName, bool icon, CancellationToken ct)
    {
        var maximum = icon ? limits.FunctionIconMaxBytes : limits.LocomotiveImageMaxBytes;
        // The declared length is checked before any bytes are read, so an oversized upload is
        // refused without buffering it.
        if (length <= 0)
        {
            throw Invalid();
        }

        if (length > maximum)
        {
            throw new ContentException(StatusCodes.Status413PayloadTooLarge, "media_too_large", "The image exceeds the upload limit.");
        }

        contentType = contentType.ToLowerInvariant();
        // PNG and WebP are accepted for both kinds of image. JPEG is accepted only for locomotive
        // images, never for icons.
        if (contentType is not ("image/png" or "image/webp") && (icon || contentType != "image/jpeg"))
        {
            throw Invalid();
        }

        using var bytes = new MemoryStream((int)length);
        var buffer = new byte[64 * 1024];
        int count;
        while ((count = await input.ReadAsync(buffer, ct)) != 0)
        {
            // The limit is also enforced while reading, because the stream may carry more bytes
            // than the declared length.
            if (bytes.Length + count > maximum)
            {
                throw new ContentException(StatusCodes.Status413PayloadTooLarge, "media_too_large", "The image exceeds the upload limit.");
            }

            await bytes.WriteAsync(buffer.AsMemory(0, count), ct);
        }

        // A short or long body counts as invalid, even when it stays under the limit.
        if (bytes.Length != length)
        {
            throw Invalid();
        }

        // GetBuffer returns the whole backing array, which can be longer than the data, so it is
        // sliced to Length.
        using var data = SKData.CreateCopy(bytes.GetBuffer().AsSpan(0, (int)bytes.Length));
        using var codec = SKCodec.Create(data);
        // Animated images with more than one frame are rejected.
        if (codec is null || codec.FrameCount > 1)
        {
            throw Invalid();
        }

        var detected = codec.EncodedFormat switch
        {
            SKEncodedImageFormat.Jpeg => "image/jpeg",
            SKEncodedImageFormat.Png => "image/png",
            SKEncodedImageFormat.Webp => "image/webp",
            _ => "",
        };
        var info = codec.Info;
        // The declared type must match the sniffed format. The pixel product is computed in long
        // so that large dimensions, such as 50000 × 50000, cannot overflow int.
        if (contentType != detected || info.Width < 1 || info.Height < 1 || info.Width > limits.MaxDimension || info.Height > limits.MaxDimension || (long)info.Width * info.Height > limits.MaxPixels)
        {
            throw Invalid();
        }

        using var decoded = new SKBitmap(new SKImageInfo(info.Width, info.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        if (codec.GetPixels(decoded.Info, decoded.GetPixels()) != SKCodecResult.Success)
        {
            throw Invalid();
        }

        // This is the last cancellation check before the CPU-bound orient, resize and encode
        // steps.
        ct.ThrowIfCancellationRequested();
        // Orientation is applied before resizing so that the size limits match the displayed width
        // and height.
        using var oriented = Orient(decoded, codec.EncodedOrigin);
        using var large = Resize(oriented, icon ? 512 : 2048, icon ? 512 : 2048);
        // The thumbnail is derived from the already reduced image. For example, a 4000×3000 photo
        // becomes 2048×1536, and then min(480/2048, 240/1536) = 0.15625 gives 320×240.
        using var thumbnail = Resize(large, icon ? 128 : 480, icon ? 128 : 240);
        using var largeImage = SKImage.FromBitmap(large);
        using var thumbImage = SKImage.FromBitmap(thumbnail);
        using var encodedLarge = largeImage.Encode(SKEncodedImageFormat.Webp, 90);
        using var encodedThumb = thumbImage.Encode(SKEncodedImageFormat.Webp, 85);
        // Guid "N" format yields 32 lowercase hex digits, which is the shape that StorageKey
        // requires.
        var key = $"{(icon ? "function-icons" : "locomotives")}/{Guid.CreateVersion7():N}.webp";
        var absolute = Resolve(key, false);
        Directory.CreateDirectory(Path.GetDirectoryName(absolute)!);
        try
        {
            await File.WriteAllBytesAsync(absolute, encodedLarge.ToArray(), ct);
            await File.WriteAllBytesAsync(Resolve(key, true), encodedThumb.ToArray(), ct);
        }
        catch
        {
            // This removes whichever of the two files was written. It uses CancellationToken.None
            // so cleanup still runs when ct caused the failure.
            await DeleteAsync(key, CancellationToken.None);
            throw;
        }

        // Only the last path segment is kept. Control characters are dropped, and the name is
        // capped at 255 UTF-16 units.
        var name = originalFileName.Replace('\\', '/').Split('/')[^1];
        name = new string(name.Where(c => !char.IsControl(c)).Take(255).ToArray());
        return new(key, name, "image/webp", encodedLarge.Size, large.Width, large.Height);
    }

    public Task DeleteAsync(string storageKey, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // File.Delete does not throw for a missing file, so deleting a partly stored key succeeds.
        File.Delete(Resolve(storageKey, false));
        File.Delete(Resolve(storageKey, true));
        return Task.CompletedTask;
    }

    public Stream? OpenRead(string storageKey, bool thumbnail)
    {
        try
        {
            // FileShare.Delete lets DeleteAsync remove the file while a reader still has it open.
            return new FileStream(Resolve(storageKey, thumbnail), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    private string Resolve(string key, bool thumbnail)
    {
        // Only keys of the generated shape are mapped, so a resolved path always stays directly
        // inside a category folder under root.
        if (!StorageKey().IsMatch(key))
        {
            throw new InvalidOperationException("Invalid stored media key.");
        }

        // The thumbnail sits beside the large image, for example "locomotives/<hex>.thumb.webp".
        return Path.Combine(root, (thumbnail ? key.Replace(".webp", ".thumb.webp", StringComparison.Ordinal) : key).Replace('/', Path.DirectorySeparatorChar));
    }

    private static SKBitmap Resize(SKBitmap source, int maxWidth, int maxHeight)
    {
        // The ratio is capped at 1 so images are never upscaled. Each side is kept at least 1
        // pixel.
        var ratio = Math.Min(1.0, Math.Min((double)maxWidth / source.Width, (double)maxHeight / source.Height));
        var target = new SKBitmap(Math.Max(1, (int)Math.Round(source.Width * ratio)), Math.Max(1, (int)Math.Round(source.Height * ratio)), SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(target);
        canvas.Clear(SKColors.Transparent);
        using var image = SKImage.FromBitmap(source);
        canvas.DrawImage(image, new SKRect(0, 0, target.Width, target.Height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        return target;
    }

    private static SKBitmap Orient(SKBitmap source, SKEncodedOrigin origin)
    {
        // LeftTop through LeftBottom are the four origins that rotate by 90°, so width and height
        // swap.
        var swaps = origin is >= SKEncodedOrigin.LeftTop and <= SKEncodedOrigin.LeftBottom;
        var target = new SKBitmap(swaps ? source.Height : source.Width, swaps ? source.Width : source.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        var width = source.Width;
        var height = source.Height;
        // Each matrix maps source pixels into the target bounds. TopLeft and unknown origins are
        // drawn unchanged.
        var matrix = origin switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, width, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, width, 0, -1, height, 0, 0, 1),
            SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, height, 0, 0, 1),
            SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop => new SKMatrix(0, -1, height, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, height, -1, 0, width, 0, 0, 1),
            SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, width, 0, 0, 1),
            _ => SKMatrix.Identity,
        };
        using var canvas = new SKCanvas(target);
        canvas.Clear(SKColors.Transparent);
        canvas.SetMatrix(matrix);
        canvas.DrawBitmap(source, 0, 0);
        return target;
    }

    private static ContentException Invalid() => new(StatusCodes.Status400BadRequest, "invalid_image", "Provide a valid, single-frame image of an accepted type and size.");

    [GeneratedRegex(@"\A(?:locomotives|function-icons)/[0-9a-f]{32}\.webp\z", RegexOptions.CultureInvariant)]
    private static partial Regex StorageKey();
}
