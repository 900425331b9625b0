/*
 * Records for a track plan and its panels, each panel linking back by TrackPlanId.
 */
namespace PelroVik.Contracts;

/// <summary>
/// Panels defaults to null, so PanelCount can be given without the panel list.
/// </summary>
public sealed record TrackPlanDto(
    Guid Id,
    string Name,
    string Slug,
    string Description,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    int SetupCount,
    int PanelCount,
    IReadOnlyList<TrackPanelDto>? Panels = null);

public sealed record TrackPanelDto(
    Guid Id,
    Guid TrackPlanId,
    string Name,
    string Slug,
    string Description,
    int SortOrder,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
