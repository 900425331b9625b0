/*
 * Command-station contracts: registration requests, per-setup assignments, locomotive and
 * accessory address bindings, runtime state and commands. DigitalSystemDto and
 * DigitalSystemConnectionTestDto are positional records, so System.Text.Json builds them through
 * the primary constructor by matching JSON names to parameter names, and they compare by value.
 * The binding Dto classes inherit every request member and add only CreatedAt.
 */
using PelroVik.Contracts.RollingStockImport;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed class DigitalSystemRequest
{
    public string Name { get; set; } = string.Empty;

    public string Manufacturer { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public string? SerialNumber { get; set; }

    public TurnoutCommandIntervalRequest? TurnoutCommandInterval { get; set; }
}
/// <summary>
/// Defaults: enabled, a 2000 ms interval, ResendActivePackets true and ResendInactivePackets false.
/// If the whole object is omitted, DigitalSystemRequest.TurnoutCommandInterval stays null.
/// </summary>
public sealed class TurnoutCommandIntervalRequest
{ public bool Enabled { get; set; } = true; public int IntervalMilliseconds { get; set; } = 2000; public bool ResendActivePackets { get; set; } = true; public bool ResendInactivePackets { get; set; } }
public sealed class DigitalSystemEnabledRequest
{
    public bool Enabled { get; set; }
}


/// <summary>
/// TurnoutCommandIntervalMilliseconds is a plain nullable number, not the nested settings object
/// that the request carries.
/// </summary>
public sealed record DigitalSystemDto(
    Guid Id,
    string Name,
    string Manufacturer,
    string Model,
    string? SerialNumber,
    Guid Seed,
    bool Enabled,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    int ConnectedSetupCount,
    string? ConnectionStatus,
    int? TurnoutCommandIntervalMilliseconds,
    string? ProtocolVersion);

public sealed record DigitalSystemConnectionTestDto(
    bool Connected,
    string ProtocolVersion,
    string ApplicationVersion,
    string HardwareVersion,
    string Status);

public sealed class SetupDigitalSystemRequest
{
    public Guid DigitalSystemId { get; set; }
    public int SortOrder { get; set; }
}

    public sealed class SetupDigitalSystemDto { public Guid DigitalSystemId { get; init; } public int SortOrder { get; init; } public LocomotiveDigitalBindingDto[] LocomotiveBindings { get; init; } = []; public AccessoryDigitalBindingDto[] AccessoryBindings { get; init; } = []; }

/// <summary>
/// Not sealed, because LocomotiveDigitalBindingDto derives from it. Address is a ushort, 0 to
/// 65535. BinaryFunctions is a List&lt;byte&gt;, which System.Text.Json writes as an array of
/// numbers, not as Base64 the way it writes a byte[].
/// </summary>
public class LocomotiveDigitalBindingRequest { public Guid DigitalSystemId { get; set; } public Guid LocomotiveId { get; set; } public ushort Address { get; set; } public bool ThirtyTwoSpeedSteps { get; set; } public List<byte> BinaryFunctions { get; set; } = []; }
public sealed class LocomotiveDigitalBindingDto : LocomotiveDigitalBindingRequest { public DateTimeOffset CreatedAt { get; init; } }
/// <summary>
/// MappedRouteId is a plain int, unlike the Guid ids. StateOutputs is likewise a number array in
/// JSON, and MomentarySwitchPulseMilliseconds stays null when no value is sent.
/// </summary>
public class AccessoryDigitalBindingRequest { public Guid DigitalSystemId { get; set; } public Guid AccessoryId { get; set; } public int MappedRouteId { get; set; } public List<byte> StateOutputs { get; set; } = []; public bool UseLegThreeControl { get; set; } public bool IsMomentarySwitchPulse { get; set; } public int? MomentarySwitchPulseMilliseconds { get; set; } }
public sealed class AccessoryDigitalBindingDto : AccessoryDigitalBindingRequest { public DateTimeOffset CreatedAt { get; init; } }
public sealed class DigitalSystemRuntimeState { public Guid DigitalSystemId { get; init; } public Guid SetupId { get; init; } public bool Connected { get; init; } public bool StatusReceived { get; init; } public bool TracksPower { get; init; } public bool HasError { get; init; } public int? ErrorCode { get; init; } public double? DriverVoltage { get; init; } public DateTimeOffset LastUpdated { get; init; } }
/// <summary>
/// Action defaults to empty instead of being required, so a body without it still deserializes.
/// </summary>
public sealed class DigitalSystemCommandRequest { public Guid DigitalSystemId { get; set; } public Guid SetupId { get; set; } public string Action { get; set; } = string.Empty; public bool? Enabled { get; set; } public byte[]? Payload { get; set; } }

public sealed class FeedbackControlSnapshot { public uint Modules { get; init; } public DateTimeOffset ChangedAt { get; init; } }
