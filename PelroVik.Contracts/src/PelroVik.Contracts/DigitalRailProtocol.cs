/*
 * Defines the digital-system configuration records, their per-setup ordering and enabling,
 * locomotive and accessory address bindings, and runtime health. Most request fields are nullable,
 * while DigitalSystemDto makes the same fields required. A consumer of the DTO therefore always
 * receives concrete values. SetupDigitalSystemDto nests a DigitalSystemDto as its effective
 * configuration. DigitalSystemRuntimeState is reused by the feedback snapshot and by the accessory
 * records.
 */
namespace PelroVik.Contracts;

/// <summary>
/// The two millisecond settings are nullable here but plain ints in DigitalSystemDto.
/// </summary>
public sealed record DigitalSystemRequest(
    string? AdapterFactoryName,
    string? NetworkInterfaceId,
    bool IgnoreNetworkInterfaceChange,
    string? CommandStation,
    int? AccessoryCommandIntervalMilliseconds,
    int? AccessoryTurnoutHoldMilliseconds);

/// <summary>
/// Unlike DigitalSystemRequest, Milliseconds is required, and the system is named by factory,
/// network interface and command station rather than by an Id.
/// </summary>
public sealed record TurnoutCommandIntervalRequest(
    string? AdapterFactoryName,
    string? NetworkInterfaceId,
    string? CommandStation,
    int Milliseconds);

public sealed record DigitalSystemEnabledRequest(bool Enabled);

public sealed record DigitalSystemDto(
    Guid Id,
    string DisplayName,
    string AdapterFactoryName,
    string NetworkInterfaceId,
    bool IgnoreNetworkInterfaceChange,
    string CommandStation,
    int AccessoryCommandIntervalMilliseconds,
    int AccessoryTurnoutHoldMilliseconds,
    bool IsEnabled);

public sealed record SetupDigitalSystemRequest(
    int SortOrder,
    bool IsEnabled,
    string? AdapterFactoryName,
    string? NetworkInterfaceId,
    bool IgnoreNetworkInterfaceChange,
    string? CommandStation);

public sealed record SetupDigitalSystemDto(
    Guid Id,
    int SortOrder,
    string SystemDisplayName,
    bool IsEnabled,
    DigitalSystemDto EffectiveConfiguration);

public sealed record LocomotiveDigitalBindingRequest(
    int? Address,
    int? AddressLength);

public sealed record LocomotiveDigitalBindingDto(
    Guid SystemConfigurationId,
    string SystemDisplayName,
    int? Address,
    int? AddressLength);

/// <summary>
/// Accessory bindings add a nullable FeedbackAddress to the address and address-length pair used
/// for locomotives.
/// </summary>
public sealed record AccessoryDigitalBindingRequest(
    int? Address,
    int? AddressLength,
    int? FeedbackAddress);

public sealed record AccessoryDigitalBindingDto(
    Guid SystemConfigurationId,
    string SystemDisplayName,
    int? Address,
    int? AddressLength,
    int? FeedbackAddress);

public sealed record DigitalSystemRuntimeState(
    Guid SystemConfigurationId,
    string SystemDisplayName,
    bool IsEnabled,
    string HealthState,
    string Detail,
    DateTime CapturedAtUtc,
    string StackName,
    string? StackVersion,
    string NativeLibraryName,
    string? NativeLibraryVersion,
    int ActivePackets);

public sealed record DigitalSystemCommandRequest(Guid SystemConfigurationId);

/// <summary>
/// Command stations and feedback sources use the same runtime-state record but arrive in separate
/// arrays.
/// </summary>
public sealed record FeedbackControlSnapshot(
    DigitalSystemRuntimeState[] CommandStations,
    DigitalSystemRuntimeState[] FeedbackSources,
    DateTime GeneratedAtUtc);

public sealed record DigitalSystemConnectionTestDto(
    bool Success,
    string State,
    string Detail);
