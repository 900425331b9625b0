/*
 * Defines the JSON data shapes for accessories and accessory routes. Requests carry what a caller
 * sends, and the Dto and snapshot types carry what comes back. The runtime, simulator and
 * route-execution types report live state keyed by accessory id. None of these types has
 * behaviour. A property that a JSON payload leaves out keeps its initializer value, such as
 * Guid.Empty, false, 0 or null.
 */
namespace PelroVik.Contracts;

public sealed class AccessoryRouteRequest
{
    public string Name { get; set; } = string.Empty;
    public int[]? SpeedSteps { get; set; } = null;
}

public sealed class AccessoryRouteDto
{
    public Guid Id { get; set; }
    public Guid RollingStockLibraryId { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
    public string Name { get; set; } = string.Empty;
    public int[]? SpeedSteps { get; set; }
}

public sealed class AccessoryControlSnapshot
{
    public bool ClientOnline { get; set; } = false;
    public bool DigitalSystemRunning { get; set; } = false;
    public bool TrackPowerOn { get; set; } = false;
    public bool EmergencyStopActive { get; set; } = false;
    public bool SimulatorEnabled { get; set; } = false;
    public bool Disconnected { get; set; } = false;
    /// <summary>
    /// Set from the clock when the object is constructed. Because the property is init-only, only
    /// an object initializer or deserialization can change it, and a payload that carries it
    /// replaces that stamp.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public List<AccessoryRuntimeUpdate> Accessories { get; set; } = [];
}

public sealed class AccessoryRuntimeUpdate
{
    public Guid AccessoryId { get; set; } = Guid.Empty;
    public bool Controlled { get; set; } = false;
    public bool ControlUnavailable { get; set; } = false;
    public int ActualState { get; set; } = 0;
    /// <summary>
    /// Nullable, so a payload can report no activity value at all, which stays distinct from false.
    /// </summary>
    public bool? Active { get; set; } = null;
}

public sealed class AccessoryCommandRequest
{
    public string Action { get; set; } = string.Empty;
    public Guid? AccessoryId { get; set; } = null;
    public int? State { get; set; } = null;
    public bool? Active { get; set; } = null;
}

public sealed class AccessoryRouteExecutionRequest
{
    public Guid AccessoryId { get; set; } = Guid.Empty;
    public double? SecondsUntilFinish { get; set; } = null;
}

public sealed class AccessoryRouteExecution
{
    public Guid AccessoryId { get; set; } = Guid.Empty;
    /// <summary>
    /// Both times default to DateTimeOffset.MinValue, so an execution deserialized without them
    /// reads as starting and finishing at the earliest representable instant.
    /// </summary>
    public DateTimeOffset StartedAtUtc { get; set; } = DateTimeOffset.MinValue;
    public DateTimeOffset FinishesAtUtc { get; set; } = DateTimeOffset.MinValue;
    public int? StartSpeedIndex { get; set; } = null;
    public int? TargetSpeedIndex { get; set; } = null;
    public int? FinalStateIndex { get; set; } = null;
}

public sealed class SimulatorAccessoryState
{
    public Guid AccessoryId { get; set; } = Guid.Empty;
    public bool Active { get; set; } = false;
    public int State { get; set; } = 0;
}

public sealed class SimulatorAccessoryFailure
{
    public Guid AccessoryId { get; set; } = Guid.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class AccessoryCatalogDto
{
    public AccessoryDto Item { get; set; } = null!;
    public DigitalSystemRuntimeState RuntimeState { get; set; } = null!;
}
