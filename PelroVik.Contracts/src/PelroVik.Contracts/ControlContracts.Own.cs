/*
 * A monitor payload with its kind and source; both timestamps default to the UTC creation time.
 */
namespace PelroVik.Contracts;

public sealed class MonitorSection
{
    public string Kind { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public DateTimeOffset ComposedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset SnapshotAt { get; init; } = DateTimeOffset.UtcNow;
    public object? Payload { get; init; }
}
