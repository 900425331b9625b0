/*
 * Extension methods that flatten application read models into the contract DTOs the endpoints
 * return. They copy id, metadata fields and timestamps, and add counts or references.
 */
using PelroVik.Contracts;
using PelroVik.Application;
using PelroVik.Domain;

namespace PelroVik.Server.Services;

public static class ContentMapping
{
    public static LibraryDto ToDto(this LibraryOverview value) => new(
        value.Library.Id,
        value.Library.Metadata.Name,
        value.Library.Metadata.Slug,
        value.Library.Metadata.Description,
        value.Library.CreatedAtUtc,
        value.Library.UpdatedAtUtc,
        value.SetupCount);

    /// <summary>
    /// The overview form always leaves Panels null, so list responses carry counts but no panel
    /// entries.
    /// </summary>
    public static TrackPlanDto ToDto(this TrackPlanOverview value) => new(
        value.TrackPlan.Id,
        value.TrackPlan.Metadata.Name,
        value.TrackPlan.Metadata.Slug,
        value.TrackPlan.Metadata.Description,
        value.TrackPlan.CreatedAtUtc,
        value.TrackPlan.UpdatedAtUtc,
        value.SetupCount,
        value.PanelCount,
        null);

    /// <summary>
    /// The with-expression copies the overview DTO and replaces only Panels with each panel's DTO.
    /// </summary>
    public static TrackPlanDto ToDto(this TrackPlanDetails value) => value.Overview.ToDto() with
    {
        Panels = value.Panels.Select(ToDto).ToArray()
    };

    public static TrackPanelDto ToDto(this TrackPanel value) => new(
        value.Id,
        value.TrackPlanId,
        value.Metadata.Name,
        value.Metadata.Slug,
        value.Metadata.Description,
        value.SortOrder,
        value.CreatedAtUtc,
        value.UpdatedAtUtc);

    /// <summary>
    /// A setup always references a rolling-stock library. The track-plan reference is null when the
    /// setup has none.
    /// </summary>
    public static SetupDto ToDto(this ResolvedSetup value) => new(
        value.Setup.Id,
        value.Setup.Metadata.Name,
        value.Setup.Metadata.Slug,
        value.Setup.Metadata.Description,
        value.Setup.CreatedAtUtc,
        value.Setup.UpdatedAtUtc,
        new ContentReferenceDto(value.RollingStockLibrary.Id, value.RollingStockLibrary.Name, value.RollingStockLibrary.Slug),
        value.TrackPlan is null ? null : new ContentReferenceDto(value.TrackPlan.Id, value.TrackPlan.Name, value.TrackPlan.Slug));

    /// <summary>
    /// With no active setup, Setup is null while the runtime id and revision are still returned.
    /// </summary>
    public static ActiveSetupResponse ToDto(this ActiveSetupSnapshot value) => new(
        value.Setup?.ToDto(),
        value.RuntimeId,
        value.Revision);
}
