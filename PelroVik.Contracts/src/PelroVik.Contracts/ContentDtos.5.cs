/*
 * Setup records hold their library and optional track plan as id, slug and name references, and
 * computed properties expose just the ids.
 */
namespace PelroVik.Contracts;

public sealed record ContentReferenceDto(Guid Id, string Slug, string Name);

public sealed record SetupDto(
    Guid Id,
    string Name,
    string Slug,
    string Description,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    ContentReferenceDto RollingStockLibrary,
    ContentReferenceDto? TrackPlan)
{
    public Guid RollingStockLibraryId => RollingStockLibrary.Id;

    /// <summary>
    /// Null when the setup has no track plan.
    /// </summary>
    public Guid? TrackPlanId => TrackPlan?.Id;
}
