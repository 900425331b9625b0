/*
 * Declares content read models: a library or track plan with setup counts, track plan panels, and
 * a short reference by id, name and slug.
 */
namespace PelroVik.Application;

public sealed record LibraryOverview(
    PelroVik.Domain.RollingStockLibrary Library,
    int SetupCount);

public sealed record TrackPlanOverview(
    PelroVik.Domain.TrackPlan TrackPlan,
    int SetupCount,
    int PanelCount);

public sealed record TrackPlanDetails(
    TrackPlanOverview Overview,
    IReadOnlyList<PelroVik.Domain.TrackPanel> Panels);

public sealed record ContentReference(Guid Id, string Name, string Slug);
