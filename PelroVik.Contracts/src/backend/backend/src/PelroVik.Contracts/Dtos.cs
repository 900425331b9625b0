/*
 * Defines immutable accessory and route records. The accessory request holds the editable fields,
 * with defaults such as the "turnout" type and two signal aspects. The response record nests that
 * request together with its ids, allowed states and timestamps.
 */
using System;
using System.Collections.Generic;

namespace PelroVik.Contracts;

public sealed record AccessoryAddressDto(int Index, int Address, int? Output = null);

public sealed record AccessoryRequest(string Name, string ShortName = "", string Description = "", string AccessoryType = "turnout", string? TurnoutType = null, IReadOnlyList<AccessoryAddressDto>? Addresses = null, bool Active = true, int SortOrder = 0, int SignalAspectCount = 2, IReadOnlyList<AccessoryStateDigitalMappingDto>? StateMappings = null, string SignalType = "main");

public sealed record AccessoryDto(Guid Id, Guid TrackPlanId, AccessoryRequest Data, IReadOnlyList<string> AllowedStates, DateTimeOffset CreatedAtUtc, DateTimeOffset UpdatedAtUtc);

public sealed record AccessoryRouteStepRequest(Guid AccessoryId, string TargetState, int Sequence);

/// <summary>
/// Each step names one accessory, the state it should reach, and a sequence number.
/// </summary>
public sealed record AccessoryRouteRequest(string Name, string Description, int SortOrder, IReadOnlyList<AccessoryRouteStepRequest> Commands, bool Toggleable = true, string? ButtonColor = null);
