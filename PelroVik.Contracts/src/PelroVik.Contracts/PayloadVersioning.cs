using System;
using System.Collections.Generic;

namespace PelroVik.Contracts;

/// <summary>Describes FeedbackDiagnosticsSnapshot.</summary>
public sealed record FeedbackDiagnosticsSnapshot(
    /// <summary>Gets the State.</summary>
    FeedbackControlSnapshot State,
    /// <summary>Gets the retained Updates.</summary>
    IReadOnlyList<FeedbackUpdate> Updates,
    /// <summary>Gets the LastSequence.</summary>
    long LastSequence,
    /// <summary>Gets the Gap.</summary>
    bool Gap,
    /// <summary>Gets the Capacity.</summary>
    int Capacity,
    /// <summary>Gets the ContextId.</summary>
    Guid ContextId);
