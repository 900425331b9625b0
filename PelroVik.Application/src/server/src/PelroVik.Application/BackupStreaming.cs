/*
 * Streams backup rows as newline-delimited JSON string arrays, each capped at MaxRowBytes.
 * WriteAsync serializes a row and appends a newline. ReadAsync reads fixed chunks and gathers
 * bytes in one reused MemoryStream until a newline, then Parse turns the line into a row. Every
 * size or format failure becomes the same 400 ContentException.
 */
using System.Text.Json;

namespace PelroVik.Application;

public static class BackupJsonRows
{
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, checked per serialized row on write and per gathered line
    /// on read.
    /// </summary>
    public const int MaxRowBytes = 1 << 20;

    public static async Task WriteAsync(Stream stream, string[] row, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(row);
        if (bytes.Length > MaxRowBytes) throw Invalid();
        await stream.WriteAsync(bytes, ct);
        // The serializer escapes newlines inside strings, so this raw byte is the only row
        // separator.
        await stream.WriteAsync(new[] { (byte)'\n' }, ct);
    }

    public static async IAsyncEnumerable<string[]> ReadAsync(Stream stream,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var buffer = new byte[64 << 10];
        using var line = new MemoryStream();
        while (true)
        {
            var read = await stream.ReadAsync(buffer, ct);
            if (read <= 0) break;
            var start = 0;
            for (var index = 0; index < read; index++)
            {
                if (buffer[index] != '\n') continue;
                Append(line, buffer, start, index - start);
                yield return Parse(line);
                line.SetLength(0);
                start = index + 1;
            }
            // Bytes after the chunk's last newline carry over into the next read.
            Append(line, buffer, start, read - start);
        }
        // A last row with no trailing newline is still returned.
        if (line.Length > 0) yield return Parse(line);
    }

    private static void Append(MemoryStream line, byte[] bytes, int offset, int count)
    {
        if (line.Length + count > MaxRowBytes) throw Invalid();
        line.Write(bytes, offset, count);
    }

    private static string[] Parse(MemoryStream line)
    {
        try
        {
            return JsonSerializer.Deserialize<string[]>(line.GetBuffer().AsSpan(0, (int)line.Length)) ?? throw Invalid();
        }
        catch (JsonException)
        {
            throw Invalid();
        }
    }

    public static ContentException Invalid() => new(400, "backup_invalid",
        "The backup is invalid or exceeds its limits.");
}
