using System.Text.Json;
using PelroVik.Contracts;

namespace PelroVik.Contracts.Tests;

public class ContentJsonContextTests
{
    [Fact]
    public void MonitorExportSerializesWithWebCamelCaseNames()
    {
        // The server writes /api/v1/monitor/export through ContentJsonContext.Default.MonitorExport.
        var runtimeId = Guid.Parse("6f1c2a8e-3b4d-4e5f-8a9b-0c1d2e3f4a5b");
        var at = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero);
        var export = new MonitorExport(runtimeId, at, 7, 8, 500, new MonitorExportFilter("z21", null),
            [new MonitorEntry(8, at, "z21", "Z21", "udp", "out", "LAN_X_SET_LOCO_DRIVE", "c-1", "ok", "E4 13 00 03 80 74")]);

        using var json = JsonDocument.Parse(JsonSerializer.Serialize(export, ContentJsonContext.Default.MonitorExport));

        var root = json.RootElement;
        Assert.Equal(runtimeId, root.GetProperty("runtimeId").GetGuid());
        Assert.Equal(at, root.GetProperty("exportedAtUtc").GetDateTimeOffset());
        Assert.Equal(8, root.GetProperty("latestSequence").GetInt64());
        Assert.Equal("z21", root.GetProperty("filter").GetProperty("system").GetString());
        Assert.Equal(JsonValueKind.Null, root.GetProperty("filter").GetProperty("search").ValueKind);
        var entry = Assert.Single(root.GetProperty("entries").EnumerateArray());
        Assert.Equal("LAN_X_SET_LOCO_DRIVE", entry.GetProperty("operation").GetString());
        Assert.Equal("c-1", entry.GetProperty("correlationId").GetString());
        Assert.False(root.TryGetProperty("ExportedAtUtc", out _));
    }
}
