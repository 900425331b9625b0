/*
 * Immutable records carry rolling stock import data: an external source entry, existing targets it
 * may match, a candidate pairing the source with matches, differences and a proposed action, and
 * the final decision.
 */
using PelroVik.Domain;

namespace PelroVik.Application;

public sealed record RollingStockImportSource(
    string ExternalReference,
    string Name,
    int? Address,
    string Protocol,
    int? SpeedSteps,
    bool Favorite,
    LocomotiveType LocomotiveType,
    IReadOnlyList<RollingStockImportFunction> Functions,
    RollingStockImportDetails? Details = null);

public sealed record RollingStockImportTarget(
    Locomotive Locomotive,
    DecoderData Decoder,
    LocomotiveDigitalBinding Binding,
    IReadOnlyList<LocomotiveFunction> Functions,
    string? ImportExternalReference = null);

/// <summary>
/// State and ProposedAction are plain strings; MissingFromSource is false unless set.
/// </summary>
public sealed record RollingStockImportCandidate(
    RollingStockImportSource Source,
    string State,
    string ProposedAction,
    Guid? TargetLocomotiveId,
    IReadOnlyList<RollingStockImportTarget> Matches,
    IReadOnlyList<string> Differences,
    bool MissingFromSource = false);

/// <summary>
/// TargetLocomotiveId may be null.
/// </summary>
public sealed record RollingStockImportDecision(
    RollingStockImportSource Source,
    string Action,
    Guid? TargetLocomotiveId);
