using System;

namespace PelroVik.Contracts;

/// <summary>Describes FeedbackSourceStatus.</summary>
public sealed record FeedbackSourceStatus(
    /// <summary>Gets the SystemIndex.</summary>
    int SystemIndex,
    /// <summary>Gets the AdapterId.</summary>
    Guid AdapterId,
    /// <summary>Gets the Name.</summary>
    string Name,
    /// <summary>Gets the Availability.</summary>
    string Availability);

/// <summary>Describes FeedbackUpdate.</summary>
public sealed record FeedbackUpdate(
    /// <summary>Gets the Sequence.</summary>
    long Sequence,
    /// <summary>Gets the AdapterId.</summary>
    Guid AdapterId,
    /// <summary>Gets the Contact.</summary>
    FeedbackPortRuntimeState Contact,
    /// <summary>Gets the InitialSnapshot.</summary>
    bool InitialSnapshot);
