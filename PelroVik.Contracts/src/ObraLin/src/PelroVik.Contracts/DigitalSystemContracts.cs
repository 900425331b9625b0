/*
 * Request and response records for digital command systems and for binding setups, locomotives and
 * accessories to them. DigitalSystemRequest and DigitalSystemDto carry the same fields, and each
 * binding Dto repeats its request with the owning entity's id in front. Setup entries pair a
 * system id with a selection flag and an ordinal.
 */
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Timeouts are plain millisecond integers and nothing in this record checks their range, so limits
/// are left to the code that consumes it.
/// </summary>
public sealed record DigitalSystemRequest(
    Guid Id,
    Guid HardwareProfileId,
    string? Name,
    int? LanPort,
    string? ClientKey,
    bool RequiresRsps,
    int CommandTimeoutMilliseconds,
    int HeartbeatTimeoutMilliseconds,
    int ConnectionTimeoutMilliseconds,
    bool Enabled,
    bool Selected);

public sealed record TurnoutCommandIntervalRequest(int Milliseconds);

public sealed record DigitalSystemEnabledRequest(bool Enabled);

public sealed record DigitalSystemDto(
    Guid Id,
    Guid HardwareProfileId,
    string? Name,
    int? LanPort,
    string? ClientKey,
    bool RequiresRsps,
    int CommandTimeoutMilliseconds,
    int HeartbeatTimeoutMilliseconds,
    int ConnectionTimeoutMilliseconds,
    bool Enabled,
    bool Selected);

/// <summary>
/// Ordinal places the system within the setup's list of systems.
/// </summary>
public sealed record SetupDigitalSystemRequest(
    Guid DigitalSystemId,
    bool Selected,
    int Ordinal);

/// <summary>
/// Only id, selection and ordinal are required; for example, new SetupDigitalSystemDto(id, true, 0)
/// yields timeouts of 1000, 3000 and 5000 ms, RequiresRsps null, Enabled true and ProfileName
/// "Manuell".
/// </summary>
public sealed record SetupDigitalSystemDto(
    Guid DigitalSystemId,
    bool Selected,
    int Ordinal,
    string? Name = null,
    int? LanPort = null,
    string? ClientKey = null,
    bool? RequiresRsps = null,
    int CommandTimeoutMilliseconds = 1000,
    int HeartbeatTimeoutMilliseconds = 3000,
    int ConnectionTimeoutMilliseconds = 5000,
    bool Enabled = true,
    string ProfileName = "Manuell");

/// <summary>
/// Both address kinds are nullable, as are SpeedSteps and SpeedByteEven, so a binding may leave
/// them unset while DecoderTypeKey stays required.
/// </summary>
public sealed record LocomotiveDigitalBindingRequest(
    int? ServerAddress,
    int? LegacyAddress,
    string DecoderTypeKey,
    string? Protocol,
    Guid? DigitalSystemId,
    string? Notes,
    int? SpeedSteps,
    bool? SpeedByteEven);

public sealed record LocomotiveDigitalBindingDto(
    Guid LocomotiveId,
    int? ServerAddress,
    int? LegacyAddress,
    string DecoderTypeKey,
    string? Protocol,
    Guid? DigitalSystemId,
    string? Notes,
    int? SpeedSteps,
    bool? SpeedByteEven);

/// <summary>
/// Address is required while Addresses is an optional list defaulting to null, so a single-address
/// binding need not send the list.
/// </summary>
public sealed record AccessoryDigitalBindingRequest(
    int Address,
    int? LegacyAddress,
    AccessoryType Type,
    int UnitCount,
    int RepeatCount,
    int RepeatDelayMilliseconds,
    int CommandDurationMilliseconds,
    bool SlowSwitchOffEnabled,
    int SlowSwitchOffAfterMilliseconds,
    bool FeedbackEnabled,
    Guid? DigitalSystemId,
    string? Notes,
    IReadOnlyList<int>? Addresses = null);

/// <summary>
/// Mirrors AccessoryDigitalBindingRequest field for field, with AccessoryId added first.
/// </summary>
public sealed record AccessoryDigitalBindingDto(
    Guid AccessoryId,
    int Address,
    int? LegacyAddress,
    AccessoryType Type,
    int UnitCount,
    int RepeatCount,
    int RepeatDelayMilliseconds,
    int CommandDurationMilliseconds,
    bool SlowSwitchOffEnabled,
    int SlowSwitchOffAfterMilliseconds,
    bool FeedbackEnabled,
    Guid? DigitalSystemId,
    string? Notes,
    IReadOnlyList<int>? Addresses = null);
