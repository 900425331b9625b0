/*
 * Holds the records that describe configured digital systems, how setups and rolling stock bind to
 * them, and their live connection state. They are nested into one another, for example a system
 * inside a setup link, and a system plus its runtime state inside a connection test result.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record DigitalSystemDto(Guid Id, string Name, string InterfaceName, Guid InterfaceAdapterId, string? Parameter, bool DccConnectionEnabled, bool MfxOwnInitialization, int Subindex, int CommandRepeat, int? TurnoutCommandInterval);

/// <summary>
/// System is nullable, so a setup link can be returned with only its SystemId and no expanded
/// system details.
/// </summary>
public sealed record SetupDigitalSystemDto(Guid SystemId, bool UseHm1Bus, bool Enabled, DigitalSystemDto? System);

/// <summary>
/// Unlike the request record, this DTO takes the Specified values as real constructor parameters,
/// so they round-trip through JSON.
/// </summary>
public sealed record LocomotiveDigitalBindingDto(Guid SystemId, bool PreserveAddresses, int Address, int Address2, bool LongAddressPreferred, bool LongAddressSpecified, int SpeedSteps, bool SpeedStepsSpecified, bool RailComEnabled, int RailComPort, bool Enabled, bool IgnoreStatusUpdates, int ProtocolFormat);

public sealed record AccessoryDigitalBindingDto(Guid SystemId, int Address, bool UseSecondAddress, int? SecondAddress, bool Enabled, bool IgnoreStatusUpdates, int FeedbackIndex);

/// <summary>
/// When Adapter is deserialized, its values arrive as JsonElement instances, because they are typed
/// as object.
/// </summary>
public sealed record DigitalSystemRuntimeState(Guid? ActiveSystemId, bool ExternalControlActive, int ConnectionState, IReadOnlyDictionary<string, object?>? Adapter);

public sealed record FeedbackControlSnapshot(string Kind, FeedbackDescriptor Feedback, IReadOnlyList<string> Ports);
public sealed record DigitalSystemConnectionTestDto(bool Success, int ResponseTimeMs, DigitalSystemDto System, DigitalSystemRuntimeState RuntimeState);
