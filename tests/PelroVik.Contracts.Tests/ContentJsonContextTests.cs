/*
 * Serializes a MonitorExport through the source-generated ContentJsonContext. It checks the
 * property names of the root object, the filter and the first entry, not their values.
 */
using System.Text.Json;
using PelroVik.Contracts;

namespace PelroVik.Contracts.Tests;

public class ContentJsonContextTests
{
    [Fact]
    public void MonitorExportSerializesWithWebCamelCaseNames()
    {
        // The server writes /api/v1/monitor/export through ContentJsonContext.Default.MonitorExport.
        var at = DateTimeOffset.UnixEpoch;
        // The constructor arguments only fill the positional records; no value is asserted, so any
        // inputs would do.
        var export = new MonitorExport(Guid.Empty, at, 7, 8, 500, new MonitorExportFilter("z21", null),
            [new MonitorEntry(8, at, "z21", "Z21", "udp", "out", "LAN_X_SET_LOCO_DRIVE", "c-1", "ok", "E4 13 00 03 80 74")]);

        using var json = JsonDocument.Parse(JsonSerializer.Serialize(export, ContentJsonContext.Default.MonitorExport));

        static IEnumerable<string> Names(JsonElement element) => element.EnumerateObject().Select(property => property.Name);
        var root = json.RootElement;
        // Assert.Equal compares sequences, so it checks both the camelCase names and their order.
        // Renaming or reordering a serialized property breaks it.
        Assert.Equal(["runtimeId", "exportedAtUtc", "oldestSequence", "latestSequence", "capacity", "filter", "entries"], Names(root));
        Assert.Equal(["system", "search"], Names(root.GetProperty("filter")));
        Assert.Equal(["sequence", "timestampUtc", "systemId", "systemName", "channel", "direction", "operation", "correlationId", "outcome", "payload"],
            Names(root.GetProperty("entries")[0]));
    }
}
