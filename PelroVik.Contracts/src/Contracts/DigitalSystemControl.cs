/*
 * Immutable records describe a digital system runtime's observed state and a command request that
 * names a command.
 */
using System;

namespace PelroVik.Contracts;

public sealed record DigitalSystemRuntimeState(
    Guid RuntimeId,
    Guid ContextId,
    Guid? AdapterId,
    string State,
    string Availability,
    long Version,
    DateTimeOffset? LastObservedUpdateUtc);

public sealed record DigitalSystemCommandRequest(
    Guid CommandId,
    Guid? ContextId = null);
