/*
 * Records exchanged for locomotive control, monitoring and client diagnostics. ControlSnapshot and
 * LocomotiveRuntimeUpdate describe one locomotive's speed, direction and active control.
 * ControlCommandRequest and ControlCommandResult carry one command and the text exchanged for it.
 * MonitorSnapshot gathers connection counts, feedback entries, the selected locomotive's state and
 * hardware topology figures, and MonitorExport stamps a snapshot with a time. ClientStatusSnapshot
 * lists per-component diagnostics with their own connected and total counts.
 */
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record ControlSnapshot
{
    public Guid LocomotiveId { get; init; }

    public string Address { get; init; } = "";

    public int MaxSpeed { get; init; }

    public int Speed { get; init; }

    public string Direction { get; init; } = "";

    /// <summary>
    /// ActiveControl is a free string, not an enum, so callers must agree on its values.
    /// </summary>
    public string ActiveControl { get; init; } = "";

    public bool HasConflict { get; init; }
}

public sealed record LocomotiveRuntimeUpdate
{
    public Guid LocomotiveId { get; init; }

    public int Speed { get; init; }

    public string Direction { get; init; } = "";

    public string ActiveControl { get; init; } = "";

    /// <summary>
    /// Four separate flags sit beside the ActiveControl string. More than one can be true at once,
    /// because no member ties them together.
    /// </summary>
    public bool Hand { get; init; }

    public bool Mobile { get; init; }

    public bool Debug { get; init; }

    public bool Web { get; init; }
}

public sealed record ControlCommandRequest
{
    public Guid LocomotiveId { get; init; }

    /// <summary>
    /// One command is described by a type string plus generic value slots: two ints, a string and a
    /// bool. Any slot left unset stays 0, empty or false.
    /// </summary>
    public string CommandType { get; init; } = "";

    public int IntValue { get; init; }

    public int SecondaryIntValue { get; init; }

    public string StringValue { get; init; } = "";

    public bool BoolValue { get; init; }
}

public sealed record ControlCommandResult
{
    public bool Ok { get; init; }

    public string Error { get; init; } = "";

    /// <summary>
    /// Request, CommandPayload and Response are kept as plain strings, so a caller can display the
    /// full exchange next to Ok and Error.
    /// </summary>
    public string Request { get; init; } = "";

    public string CommandPayload { get; init; } = "";

    public string Response { get; init; } = "";
}

public sealed record ThrottleWorkspaceData
{
    public IReadOnlyList<LocomotiveDto> Favorites { get; init; } = [];

    public IReadOnlyList<FunctionTemplateDto> Templates { get; init; } = [];

    public IReadOnlyList<AccessoryRouteDto> Routes { get; init; } = [];

    public int AccessoryCount { get; init; }

    public int ControllableAccessoryCount { get; init; }
}

public sealed record SimulatorExternalState
{
    public IReadOnlyList<SimulatorLocomotiveState> Locomotives { get; init; } = [];

    public IReadOnlyList<SimulatorAccessoryState> Accessories { get; init; } = [];

    public IReadOnlyList<SimulatorAccessoryFailure> AccessoryFailures { get; init; } = [];
}

public sealed record MonitorSnapshot
{
    public int Connections { get; init; }

    public int IpConnections { get; init; }

    public int FeedbackModules { get; init; }

    public int TrackDevices { get; init; }

    public int Decoders { get; init; }

    public IReadOnlyList<FeedbackEntry> Feedback { get; init; } = [];

    public bool SelectedLocomotivePresent { get; init; }

    public bool SelectedLocomotiveInUse { get; init; }

    public bool SelectedLocomotiveAvailable { get; init; }

    /// <summary>
    /// Speed is text that defaults to "0", not a number, so an unfilled snapshot still shows a
    /// value.
    /// </summary>
    public string SelectedLocomotiveSpeed { get; init; } = "0";

    public string SelectedLocomotiveFunctions { get; init; } = "";

    public ControlSnapshot? SelectedLocomotiveControl { get; init; }

    /// <summary>
    /// Nullable, unlike Feedback, which defaults to an empty list, so an absent topology stays
    /// distinct from an empty one.
    /// </summary>
    public IReadOnlyList<MonitorHardwareNode>? HardwareTopology { get; init; }

    public int HardwareNodeCount { get; init; }

    public int HardwareConnectedNodeCount { get; init; }

    public int HardwareTotalNetworkNodeCount { get; init; }

    /// <summary>
    /// Bus load is preformatted text that defaults to "0%".
    /// </summary>
    public string HardwareBusLoad { get; init; } = "0%";
}

public sealed record MonitorExport
{
    public DateTimeOffset ExportedAt { get; init; }

    public MonitorSnapshot Snapshot { get; init; } = new();
}

public sealed record ClientStatusSnapshot
{
    public string Hostname { get; init; } = "";

    public string Version { get; init; } = "";

    public string Mode { get; init; } = "";

    public DateTimeOffset GeneratedAt { get; init; }

    public IReadOnlyList<ComponentDiagnosticsSnapshot> Components { get; init; } = [];

    /// <summary>
    /// Connected and total counts are stored values, not computed from Components, so they can
    /// drift from the list if set separately.
    /// </summary>
    public int ConnectedComponents { get; init; }

    public int TotalComponents { get; init; }
}

public sealed record ComponentDiagnosticsSnapshot
{
    public string Name { get; init; } = "";

    public bool Configured { get; init; }

    public bool Healthy { get; init; }

    /// <summary>
    /// LatencyMs is a long in milliseconds.
    /// </summary>
    public long LatencyMs { get; init; }

    public string Status { get; init; } = "";

    public IReadOnlyList<string> RequestPreview { get; init; } = [];

    public IReadOnlyList<string> ResponsePreview { get; init; } = [];
}
