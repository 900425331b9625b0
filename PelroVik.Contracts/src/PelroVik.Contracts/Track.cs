/*
 * Contracts for track panel drawings and for digital systems: their settings, their positions
 * within a setup, their bindings to locomotives and accessories, runtime state, commands and
 * connection tests. The drawing Dto and the save request share every field except the element
 * array, which holds TrackPlanElementDto in one and TrackElementRequest in the other. The flags on
 * DigitalSystemRuntimeState reappear on ControlSnapshot and AccessoryControlSnapshot, where no
 * system id comes with them.
 */
namespace PelroVik.Contracts;

public sealed class TrackPanelDrawingDto
{
    /// <summary>
    /// Defaults to "cell" in both drawing types, so a payload that omits it reads as that model.
    /// </summary>
    public string GeometryModel { get; set; } = "cell";
    public string[]? TurnoutPositionNames { get; set; }
    public bool RouteSelectionModeActive { get; set; } = false;
    public bool FeedbackSelectionModeActive { get; set; } = false;
    public string[]? ElementTypes { get; set; } = null;
    public TrackPlanElementDto[]? Elements { get; set; } = null;
}

public sealed class SaveTrackPanelRequest
{
    public string GeometryModel { get; set; } = "cell";
    public string[]? TurnoutPositionNames { get; set; }
    public bool RouteSelectionModeActive { get; set; } = false;
    public bool FeedbackSelectionModeActive { get; set; } = false;
    public string[]? ElementTypes { get; set; } = null;
    public TrackElementRequest[]? Elements { get; set; } = null;
}

public sealed class DigitalSystemRequest
{
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string ConnectionType { get; set; } = string.Empty;
}

public sealed class DigitalSystemEnabledRequest
{
    public bool Enabled { get; set; }
}

public sealed class DigitalSystemDto
{
    public Guid Id { get; set; }
    public Guid RollingStockLibraryId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string ConnectionType { get; set; } = string.Empty;
    public string[]? ConnectionFields { get; set; } = null;
    /// <summary>
    /// RuntimeState is text here, while DigitalSystemRuntimeState is a separate type holding
    /// booleans keyed by DigitalSystemId.
    /// </summary>
    public string RuntimeState { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}

public sealed class SetupDigitalSystemRequest
{
    public Guid DigitalSystemId { get; set; }
    public bool AllowRuntimeChange { get; set; } = false;
}

public sealed class SetupDigitalSystemDto
{
    public Guid DigitalSystemId { get; set; }
    /// <summary>
    /// Position is the one field the Dto adds to SetupDigitalSystemRequest.
    /// </summary>
    public int Position { get; set; }
    public bool AllowRuntimeChange { get; set; } = false;
}

public sealed class LocomotiveDigitalBindingRequest
{
    public Guid LocomotiveId { get; set; }
    public Guid DigitalSystemId { get; set; }
}

public sealed class LocomotiveDigitalBindingDto
{
    public Guid LocomotiveId { get; set; }
    public Guid DigitalSystemId { get; set; }
}

public sealed class AccessoryDigitalBindingRequest
{
    public Guid AccessoryId { get; set; }
    public Guid DigitalSystemId { get; set; }
}

public sealed class AccessoryDigitalBindingDto
{
    public Guid AccessoryId { get; set; }
    public Guid DigitalSystemId { get; set; }
}

public sealed class DigitalSystemRuntimeState
{
    public Guid DigitalSystemId { get; set; }
    public bool DigitalSystemRunning { get; set; } = false;
    public bool TrackPowerOn { get; set; } = false;
    public bool EmergencyStopActive { get; set; } = false;
    public bool SimulatorEnabled { get; set; } = false;
    public bool Disconnected { get; set; } = false;
}

public sealed class DigitalSystemCommandRequest
{
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// TrackPowerOn is nullable, so absence differs from off. Enabled is a plain bool and reads
    /// false whenever a payload omits it.
    /// </summary>
    public bool? TrackPowerOn { get; set; } = null;
    public bool Enabled { get; set; }
}

public sealed class FeedbackControlSnapshot
{
    public bool ClientOnline { get; set; } = false;
    public bool DigitalSystemRunning { get; set; } = false;
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public Guid TrackId { get; set; } = Guid.Empty;
    /// <summary>
    /// State is a single bool for one TrackId, so several tracks need several snapshots, as in
    /// ControlSnapshot.Feedbacks.
    /// </summary>
    public bool State { get; set; } = false;
}

public sealed class DigitalSystemConnectionTestDto
{
    public bool CanConnect { get; set; } = false;
}
