/*
 * Control and monitoring payloads. Positional records describe a control context and
 * per-locomotive runtime updates, and the classes use init-only properties whose defaults fill in
 * whatever a caller or the JSON leaves out. The monitor, export, client-status and diagnostics
 * classes each set a fixed Kind label and two UtcNow timestamps when they are constructed.
 */
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record ControlSnapshot(
    Guid ControlContextId,
    Guid CommandRegistryId,
    DateTimeOffset StartedAt);

public sealed record LocomotiveRuntimeUpdate(
    string Type,
    Guid CommandId,
    Guid ControlContextId,
    Guid LocomotiveId,
    double? Speed,
    double? TargetSpeed,
    double? SpeedDifference,
    DecoderDirection Direction,
    Guid OriginClientId,
    DateTimeOffset TimestampUtc);

/// <summary>
/// CommandId and Accepted are fixed by the primary constructor and have no setter, so
/// System.Text.Json fills them through the constructor parameters, matched by name. RuntimeState is
/// typed object, so its serialized shape depends on the runtime value.
/// </summary>
public sealed class ControlCommandResult(Guid commandId, bool accepted)
{
    public Guid CommandId { get; } = commandId;
    public bool Accepted { get; } = accepted;
    public object? RuntimeState { get; init; }
}

public sealed class ThrottleWorkspaceData
{
    public Guid CommandId { get; init; }
    public DateTimeOffset Timestamp { get; init; }
    public LocomotiveDto? CurrentLocomotive { get; init; }
    public Dictionary<(Guid Address, int Index), bool> FunctionStates { get; init; } = [];
    public string? ActiveSlot { get; init; }
    public string? ThrottlePosition { get; init; }
    public CatalogEntryDto[] LocomotiveCatalog { get; init; } = [];
}

public sealed class SimulatorExternalState
{
    public string? Source { get; init; }
    public string? Actor { get; init; }
    public FunctionStatePayload[] FunctionStates { get; init; } = [];
}

public sealed class MonitorSnapshot
{
    public string Kind { get; init; } = "snapshot";
    /// <summary>
    /// UtcNow is read when the object is built, so a snapshot deserialized from JSON that lacks
    /// composedAt gets the time of deserialization, not the time of composition.
    /// </summary>
    public DateTimeOffset ComposedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset SnapshotAt { get; init; } = DateTimeOffset.UtcNow;
    public MonitorSection Desired { get; init; } = new();
    public MonitorSection Actual { get; init; } = new();
    public MonitorSection Media { get; init; } = new();
    public MonitorSection Collections { get; init; } = new();
    /// <summary>
    /// Unlike MonitorExport, the snapshot also has a Sections array, which stays empty unless it is
    /// set.
    /// </summary>
    public MonitorSection[] Sections { get; init; } = [];
}

public sealed class MonitorExport
{
    public string Kind { get; init; } = "export";
    public DateTimeOffset ComposedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset SnapshotAt { get; init; } = DateTimeOffset.UtcNow;
    public string Format { get; init; } = "jsonl";
    public MonitorSection Desired { get; init; } = new();
    public MonitorSection Actual { get; init; } = new();
    public MonitorSection Media { get; init; } = new();
    public MonitorSection Collections { get; init; } = new();
}

public sealed class ClientStatusSnapshot
{
    public string Kind { get; init; } = "clientStatus";
    public DateTimeOffset ComposedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset SnapshotAt { get; init; } = DateTimeOffset.UtcNow;
    public ClientEnvironment Client { get; init; } = new();
}

public sealed class ComponentDiagnosticsSnapshot
{
    public string Kind { get; init; } = "componentDiagnostics";
    public DateTimeOffset ComposedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset SnapshotAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Diagnostics is the only section in these classes that may be null.
    /// </summary>
    public MonitorSection? Diagnostics { get; init; }
}
