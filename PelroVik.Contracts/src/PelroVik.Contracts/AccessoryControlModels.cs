/*
 * Immutable records carry accessory control data: a full snapshot, single runtime-state updates,
 * and command requests with their outcomes.
 */
using System;
using System.Collections.Generic;

namespace PelroVik.Contracts;

public sealed record AccessoryRouteRuntimeState(Guid RouteId, Guid ExecutionId, string Status);

public sealed record ControlAccessory(AccessoryDto Data, AccessoryRuntimeState Runtime, AccessoryDigitalBindingDto? DigitalBinding = null);

/// <summary>
/// ContentReady defaults to true and RouteStates to null when callers omit them, so null means not
/// supplied rather than empty.
/// </summary>
public sealed record AccessoryControlSnapshot(
    Guid RuntimeId,
    Guid ContextId,
    long Revision,
    ActiveSetupResponse ActiveSetup,
    IReadOnlyList<ControlAccessory> Accessories,
    IReadOnlyList<AccessoryRouteDto> Routes,
    Guid? AdapterId,
    bool ContentReady = true,
    IReadOnlyList<AccessoryRouteRuntimeState>? RouteStates = null);

public sealed record AccessoryRuntimeUpdate(Guid RuntimeId, Guid ContextId, AccessoryRuntimeState State);

/// <summary>
/// Only CommandId and AccessoryId are required; the other three stay null unless supplied.
/// </summary>
public sealed record AccessoryCommandRequest(
    Guid CommandId,
    Guid AccessoryId,
    string? TargetState = null,
    Guid? ContextId = null,
    DateTimeOffset? TimestampUtc = null);

/// <summary>
/// Error defaults to null when omitted.
/// </summary>
public sealed record AccessoryCommandOutcome(Guid CommandId, bool Success, string? Error = null);
