/*
 * Accessory contracts exchanged as JSON through ContentJsonContext. Request classes use set
 * accessors and are filled from the caller's body, while the Dto, snapshot, update and execution
 * classes use init accessors and stay fixed once built. Request properties carry defaults, so a
 * body that omits a property still yields a usable value, and array members start empty instead of
 * null. Runtime updates are partial: a null member is absent from the update, and HasChanges
 * reports whether anything is present at all.
 */
namespace PelroVik.Contracts;

/// <summary>
/// Defaults apply whenever a JSON body omits a property. For example, an empty body yields a switch
/// at address "0.1" with a 20 km/h direction threshold, 80 percent brightness, backlight off and a
/// disabled feedback transformer.
/// </summary>
public sealed class AccessoryRequest
{
    public string Name { get; set; } = string.Empty;

    public string AccessoryType { get; set; } = AccessoryTypes.Switch;

    public string Address { get; set; } = "0.1";

    public double DirectionThresholdKilometersPerHour { get; set; } = 20;

    public byte BrightnessPercent { get; set; } = 80;

    /// <summary>
    /// Counted in tenths of a second, so the default 5 is half a second. The ushort type caps it at
    /// 65535, about 109 minutes.
    /// </summary>
    public ushort BeaconTimeDeciseconds { get; set; } = 5;

    public bool BacklightEnabled { get; set; }

    public byte BacklightMaximumBrightnessPercent { get; set; }

    /// <summary>
    /// The initializer runs per instance, so each request gets its own settings object and changing
    /// one request's transformer never touches another's.
    /// </summary>
    public FeedbackTransformerSettingsDto FeedbackTransformer { get; set; } = new() { ModuleType = FeedbackTransformerModuleTypes.Disabled };

    public RemoteRouteDto[] RemoteRoutes { get; set; } = [];

    public ZtlPortRequest[] ZtlPorts { get; set; } = [];

    public RandomMalfunctionLeverRequest[] RandomMalfunctionLevers { get; set; } = [];
}

public sealed class AccessoryDto
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string AccessoryType { get; init; } = string.Empty;

    public string Address { get; init; } = string.Empty;

    public double DirectionThresholdKilometersPerHour { get; init; }

    public byte BrightnessPercent { get; init; }

    public ushort BeaconTimeDeciseconds { get; init; }

    public bool BacklightEnabled { get; init; }

    public byte BacklightMaximumBrightnessPercent { get; init; }
    /// <summary>
    /// The null-forgiving initializer means an instance built without setting this member holds
    /// null, despite the non-nullable type.
    /// </summary>
    public FeedbackTransformerSettingsDto FeedbackTransformer { get; init; } = null!;

    public RemoteRouteDto[] RemoteRoutes { get; init; } = [];

    public ZtlPortDto[] ZtlPorts { get; init; } = [];

    public RandomMalfunctionLeverDto[] RandomMalfunctionLevers { get; init; } = [];

    public Guid? FeedbackDeviceId { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed class AccessoryCatalogDto
{
    public string AccessoryType { get; init; } = string.Empty;

    public int ModuleTypeId { get; init; }

    public string ModuleTypeName { get; init; } = string.Empty;

    public int NumberOfLeads { get; init; }

    /// <summary>
    /// The four Has flags line up by name with DirectionThresholdKilometersPerHour,
    /// BrightnessPercent, BeaconTimeDeciseconds and the backlight fields of AccessoryRequest.
    /// </summary>
    public bool HasDirectionThreshold { get; init; }

    public bool HasBrightness { get; init; }

    public bool HasBeaconTime { get; init; }

    public bool HasBacklight { get; init; }

    public FeedbackTransformerSettingsDto FeedbackTransformer { get; set; } = null!;
}

public sealed class AccessoryRouteRequest
{
    public AccessoryStateRequest[] States { get; set; } = [];
}

public sealed class AccessoryRouteDto
{
    public Guid Id { get; init; }

    public Guid AccessoryId { get; init; }

    public Guid? TrackDeviceId { get; init; }

    public string Number { get; init; } = string.Empty;

    public AccessoryStateDto[] States { get; init; } = [];
}

public sealed class AccessoryControlSnapshot
{
    public AccessoryStateDto[] States { get; init; } = [];
}

/// <summary>
/// A null member marks a value absent from this update, so false or zero is a real reading and not
/// the same as leaving the member out.
/// </summary>
public sealed class AccessoryRuntimeUpdate
{
    public AccessoryStateDto[] States { get; init; } = [];

    public bool? SwitchingToPlus { get; init; }

    public bool? SwitchingToMinus { get; init; }

    public byte? CurrentPlusMilliamps { get; init; }

    public byte? CurrentMinusMilliamps { get; init; }

    public bool? DirectionLeversUpdated { get; init; }

    public bool? PermanentLoad { get; init; }

    public bool? PowerOff { get; init; }

    public bool? SignalContact { get; init; }

    public MalfunctionFailureId? Failure { get; init; }

    /// <summary>
    /// ChangedAtTicks is not part of HasChanges, so an update carrying only a timestamp counts as
    /// empty.
    /// </summary>
    public long ChangedAtTicks { get; init; }

    /// <summary>
    /// HasValue tests presence, not truth. For example, with States empty and only PowerOff = false
    /// set, this still returns true, while a default instance returns false.
    /// </summary>
    public bool HasChanges =>
        States.Length != 0
        || SwitchingToPlus.HasValue
        || SwitchingToMinus.HasValue
        || CurrentPlusMilliamps.HasValue
        || CurrentMinusMilliamps.HasValue
        || DirectionLeversUpdated.HasValue
        || PermanentLoad.HasValue
        || PowerOff.HasValue
        || SignalContact.HasValue
        || Failure != null;
}

public sealed class AccessoryCommandRequest
{
    /// <summary>
    /// Marked required, so object initializers must set it and System.Text.Json rejects a JSON body
    /// that lacks it.
    /// </summary>
    public required string Action { get; init; }

    public Guid? RouteId { get; init; }

    public AccessoryStateRequest? State { get; init; }
}

public sealed class AccessoryRouteExecutionRequest
{
    public Guid RouteId { get; set; }

    /// <summary>
    /// Nullable, so a body can leave the flag unset instead of sending false.
    /// </summary>
    public bool? Active { get; set; }
}

public sealed class AccessoryRouteExecution
{
    public Guid Id { get; init; }

    public Guid RouteId { get; init; }

    public Guid AccessoryId { get; init; }

    public Guid SetupId { get; init; }

    public bool Active { get; init; }

    public MalfunctionFailureId? Failure { get; init; }

    public DateTimeOffset StartedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}
