/*
 * Init-only records for a feedback entry shown in debug output and for a hardware monitor node.
 * Their string members default to empty, never null.
 */
namespace PelroVik.Contracts;

public sealed record FeedbackEntry
{
    public Guid ModuleId { get; init; }

    public string Source { get; init; } = "";

    public Guid AccessoryId { get; init; }

    public string AccessoryName { get; init; } = "";

    public string Hex { get; init; } = "";

    public string Binary { get; init; } = "";

    public string ActivePorts { get; init; } = "";

    public string Occupied { get; init; } = "";

    public bool Active { get; init; }

    /// <summary>
    /// UpdatedAt is default(DateTimeOffset) when not set.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed record MonitorHardwareNode
{
    public Guid Id { get; init; }

    public string State { get; init; } = "";

    public string Detail { get; init; } = "";
}
