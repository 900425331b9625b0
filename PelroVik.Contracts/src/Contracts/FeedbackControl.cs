/*
 * Immutable records describe observed feedback port state with RailCom details, and snapshots that
 * group those ports under a runtime.
 */
using System;
using System.Collections.Generic;

namespace PelroVik.Contracts;

public sealed record RailComRuntimeState(
    int Port,
    int Address,
    string Direction);

/// <summary>
/// SystemIndex takes the value 1 when a caller omits it.
/// </summary>
public sealed record FeedbackPortRuntimeState(
    string ModuleReference,
    int Port,
    bool Occupied,
    RailComRuntimeState RailCom,
    long SourceRevision,
    DateTimeOffset ObservedAtUtc,
    int SystemIndex = 1);

/// <summary>
/// Callers may omit ActiveSetupRevision and Sources, which then hold 0 and null.
/// </summary>
public sealed record FeedbackControlSnapshot(
    Guid RuntimeId,
    Guid? AdapterId,
    string Availability,
    long Version,
    IReadOnlyList<FeedbackPortRuntimeState> Feedback,
    long ActiveSetupRevision = 0,
    IReadOnlyList<FeedbackSourceStatus>? Sources = null);
