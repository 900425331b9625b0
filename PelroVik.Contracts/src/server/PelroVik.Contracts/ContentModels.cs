/*
 * Plain data shapes passed between server and clients for the throttle workspace, simulator state,
 * monitoring snapshots, and locomotive control commands and their results. Strings start empty,
 * lists start as empty collections and numeric settings start at fixed values. An object that is
 * constructed, or deserialized from JSON that omits a field, therefore holds null only in
 * properties declared nullable. A ControlCommandRequest can be shallow-copied through Clone.
 * ControlCommandResult offers two factories that build already accepted results, one for speed
 * commands and one for output commands.
 */
namespace PelroVik.Contracts;

/// <summary>
/// The setup-wide defaults here differ from the per-locomotive defaults on ThrottleLocomotiveData:
/// acceleration and deceleration of 2 km/h per second and a top speed of 120 km/h here, against
/// 2.5, 3 and 320 there. An unset value therefore reads differently depending on which object holds
/// it.
/// </summary>
public sealed class ThrottleWorkspaceData
{
    public Guid SetupId { get; set; }
    public string SetupName { get; set; } = "";
    public double SpeedScale { get; set; } = 1;
    public double DefaultAccelerationKmhPerSecond { get; set; } = 2;
    public double DefaultDecelerationKmhPerSecond { get; set; } = 2;
    public double DefaultMaxSpeedKmh { get; set; } = 120;
    public bool ExpertDirectionHandling { get; set; }
    public bool AllowCollectionScroll { get; set; }
    public string CameraReference { get; set; } = "";
    public IReadOnlyList<ThrottleLocomotiveData> Locomotives { get; set; } = [];
    public IReadOnlyList<CollectionDto> Collections { get; set; } = [];
}

public sealed class ThrottleLocomotiveData
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Number { get; set; } = "";
    public string Address { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a locomotive whose JSON leaves out this field reads as isolated, unlike
    /// ControlCommandResult, where Isolated starts false.
    /// </summary>
    public bool Isolated { get; set; } = true;
    public double MaxAccelerationKmhPerSecond { get; set; } = 2.5;
    public double MaxDecelerationKmhPerSecond { get; set; } = 3;
    public double MaxSpeedKmh { get; set; } = 320;
    public string Railway { get; set; } = "";
    public string Scale { get; set; } = "";
    /// <summary>
    /// Both signal fields start as "signal" rather than empty, unlike the two target fields below
    /// them.
    /// </summary>
    public string SourceSignal { get; set; } = "signal";
    public string DestinationSignal { get; set; } = "signal";
    public string SourceTarget { get; set; } = "";
    public string DestinationTarget { get; set; } = "";
    public string? Source { get; set; }
    public string? ImageUrl { get; set; }
    public string RollingStockUrl { get; set; } = "";
    public Guid? TransferDefinitionId { get; set; }
    public IReadOnlyList<Guid> CollectionIds { get; set; } = [];
    public Guid DecoderId { get; set; }
    public int DecoderOrder { get; set; }
    public Guid? DigitalSystemId { get; set; }
    public Guid? DefaultOutputChannelId { get; set; }
    public DigitalSystemProtocol? DefaultProtocol { get; set; }
    public int LongAddress { get; set; }
    public IReadOnlyList<ThrottleFunctionData> Functions { get; set; } = [];
    public IReadOnlyList<FunctionRequest> SetupFunctions { get; set; } = [];
}

public sealed class SimulatorExternalState
{
    public Guid LocomotiveId { get; set; }
    public string Name { get; set; } = "";
    public double Speed { get; set; }
    public double? TargetSpeed { get; set; }
    public string Direction { get; set; } = "forward";
    public IReadOnlyList<SimulatorExternalFunction> Functions { get; set; } = [];
}

public sealed class MonitorSnapshot
{
    public DateTimeOffset GeneratedAt { get; set; }
    public ClientMonitorData Client { get; set; } = new();
    public ComponentMonitorData Frontend { get; set; } = new();
    public ComponentMonitorData Server { get; set; } = new();
}

/// <summary>
/// Title and Snapshot take the constructor arguments. DownloadedAt is stamped with the UTC time at
/// construction unless a later assignment or a value in the JSON replaces it.
/// </summary>
public sealed class MonitorExport(string title, MonitorSnapshot snapshot)
{
    public DateTimeOffset DownloadedAt { get; set; } = DateTimeOffset.UtcNow;
    public string Title { get; set; } = title;
    public MonitorSnapshot Snapshot { get; set; } = snapshot;
    public FeedbackDiagnosticsSnapshot? Feedback { get; set; }
}

public sealed class ClientStatusSnapshot
{
    public DateTimeOffset GeneratedAt { get; set; }
    public string Platform { get; set; } = "";
    public string Architecture { get; set; } = "";
    public string MauiVersion { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string Model { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public int MemoryMb { get; set; }
    public bool HardwareAccelerated { get; set; }
    public ClientMonitorData Performance { get; set; } = new();
}

public sealed class ComponentDiagnosticsSnapshot
{
    public DateTimeOffset GeneratedAt { get; set; }
    public string Component { get; set; } = "";
    public ComponentMonitorData Resources { get; set; } = new();
    public FeedbackDiagnosticsSnapshot? Feedback { get; set; }
}

/// <summary>
/// Function is non-null after construction, while Value, Speed and Isolated stay null unless set,
/// so one update can carry only some of them.
/// </summary>
public sealed class LocomotiveRuntimeUpdate
{
    public ThrottleFunctionData Function { get; set; } = new();
    public bool? Value { get; set; }
    public string? FalseName { get; set; }
    public double? Speed { get; set; }
    public bool? Isolated { get; set; }
}
public sealed class ControlCommandRequest
{
    public Guid LocomotiveId { get; set; }
    public string Type { get; set; } = "command";
    public double? Speed { get; set; }
    public double? TargetSpeed { get; set; }
    public string? Direction { get; set; }
    public bool? Isolated { get; set; }
    public int? Output { get; set; }
    public bool? Value { get; set; }
    public string? PreferredProtocol { get; set; }
    public string? FunctionType { get; set; }
    public string? FalseName { get; set; }
    public bool? Momentary { get; set; }
    public int? DurationMilliseconds { get; set; }
    public bool? StatusOutput { get; set; }
    public bool? NotDigital { get; set; }
    public ThrottleFunctionExpression? Expression { get; set; }
    public Guid? ClientSessionId { get; set; }
    public string? RequestId { get; set; }
    /// <summary>
    /// MemberwiseClone makes a shallow copy. Value fields and strings can then be changed on either
    /// object alone, but Expression still refers to the same instance in both.
    /// </summary>
    public ControlCommandRequest Clone() => (ControlCommandRequest)MemberwiseClone();
}

public sealed class ControlCommandResult
{
    /// <summary>
    /// Leaves Executed false and Type as "command". For example, AcceptedSpeed(id, 40) yields Speed
    /// 40, TargetSpeed null, Direction "forward" and Isolated false.
    /// </summary>
    public static ControlCommandResult AcceptedSpeed(Guid locomotiveId, double? speed = null, double? targetSpeed = null, string direction = "forward", bool isolated = false) =>
        new() { LocomotiveId = locomotiveId, Speed = speed, TargetSpeed = targetSpeed, Direction = direction, Isolated = isolated };
    /// <summary>
    /// Unlike AcceptedSpeed, this marks the result as executed. A null falseName falls back to
    /// "Aus", the same value the FalseName property starts with.
    /// </summary>
    public static ControlCommandResult AcceptedControl(Guid locomotiveId, string type, int output, bool value, string? falseName = null) =>
        new() { LocomotiveId = locomotiveId, Type = type, Output = output, Value = value, FalseName = falseName ?? "Aus", Executed = true };

    public Guid LocomotiveId { get; set; }
    /// <summary>
    /// Starts true, so every result, including the output of both factories, counts as accepted
    /// until this is set to false.
    /// </summary>
    public bool Accepted { get; set; } = true;
    public bool Executed { get; set; }
    public string Type { get; set; } = "command";
    public double? Speed { get; set; }
    public double? TargetSpeed { get; set; }
    public string Direction { get; set; } = "forward";
    public bool Isolated { get; set; }
    public int Output { get; set; }
    public bool? Value { get; set; }
    public string FalseName { get; set; } = "Aus";
    public string Message { get; set; } = "";
}
