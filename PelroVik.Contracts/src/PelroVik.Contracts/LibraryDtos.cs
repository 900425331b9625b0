/*
 * Sealed, immutable records for library, track panel and setup requests, plus a library summary
 * that includes a setup count.
 */
namespace PelroVik.Contracts;

public sealed record ContentRequest(
    string Name,
    string Slug,
    string Description);

public sealed record TrackPanelRequest(
    string Name,
    string Slug,
    string Description,
    int SortOrder);

/// <summary>
/// TrackPlanId defaults to null, so callers may leave it out, but RollingStockLibraryId must always
/// be given.
/// </summary>
public sealed record SetupRequest(
    string Name,
    string Slug,
    string Description,
    Guid RollingStockLibraryId,
    Guid? TrackPlanId = null);

public sealed record ActivateSetupRequest(Guid SetupId);

public sealed record LibraryDto(
    Guid Id,
    string Name,
    string Slug,
    string Description,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    int SetupCount);
