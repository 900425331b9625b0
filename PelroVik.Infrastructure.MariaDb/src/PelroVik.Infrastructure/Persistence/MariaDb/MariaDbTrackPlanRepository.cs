/*
 * Stores track plans and their panels. Plan reads return a TrackPlanOverview that carries counts
 * of the setups and panels referring to the plan, computed by correlated subqueries in Select.
 * Deleting a plan first removes its track elements and accessory routes, then the plan row, within
 * one transaction. Panel queries filter by track plan id as well as panel id, so a panel id paired
 * with another plan's id finds nothing, and writes to it change nothing.
 */
namespace PelroVik.Infrastructure.MariaDb;

using PelroVik.Application;
using PelroVik.Domain;
using MySqlConnector;
using System.Data.Common;

public sealed class MariaDbTrackPlanRepository(MariaDbConnectionFactory factory) : ITrackPlanRepository
{
    /// <summary>
    /// COUNT(*) gives 0 rather than NULL for a plan with no setups or panels, so the GetInt32 calls
    /// in Map always receive a number.
    /// </summary>
    private const string Select = """
SELECT c.*, (SELECT COUNT(*) FROM setups s WHERE s.track_plan_id = c.id) AS setup_count, (SELECT COUNT(*) FROM track_panels p WHERE p.track_plan_id = c.id) AS panel_count
FROM track_plans c
""";

    private static TrackPlanOverview Map(MySqlDataReader row) => new(
        new(row.GetGuid("id"), ContentSql.Metadata(row),
            ContentSql.Time(row, "created_at_utc"), ContentSql.Time(row, "updated_at_utc")),
        row.GetInt32("setup_count"), row.GetInt32("panel_count"));

    /// <summary>
    /// Ordering by id after name keeps plans that share a name in a stable order.
    /// </summary>
    public Task<IReadOnlyList<TrackPlanOverview>> ListAsync(CancellationToken ct) =>
        ContentSql.QueryAsync(factory, Select + " ORDER BY c.name, c.id", Map, ct);

    /// <summary>
    /// Null when no plan has the id; SingleOrDefault throws if more than one row comes back.
    /// </summary>
    public async Task<TrackPlanOverview?> GetAsync(Guid id, CancellationToken ct) =>
        (await ContentSql.QueryAsync(factory, Select + " WHERE c.id = @id", Map, ct, ("id", id))).SingleOrDefault();

    /// <summary>
    /// exceptId excludes the plan being edited, so keeping its own slug does not count as taken.
    /// </summary>
    public async Task<bool> SlugExistsAsync(string slug, Guid exceptId, CancellationToken ct) =>
        (await ContentSql.QueryAsync(factory, "SELECT 1 FROM track_plans WHERE slug = @slug AND id <> @id",
            row => row.GetInt32(0), ct, ("slug", slug), ("id", exceptId))).Count > 0;

    public Task SaveAsync(TrackPlan value, bool create, CancellationToken ct) => ContentSql.ExecuteAsync(factory, create
        ? "INSERT INTO track_plans (id, name, slug, description, created_at_utc, updated_at_utc)\nVALUES (@id, @name, @slug, @description, @created, @updated)"
        : "UPDATE track_plans SET name = @name, slug = @slug, description = @description, updated_at_utc = @updated\nWHERE id = @id", ct,
        ("id", value.Id), ("name", value.Metadata.Name), ("slug", value.Metadata.Slug), ("description", value.Metadata.Description),
        ("created", value.CreatedAtUtc), ("updated", value.UpdatedAtUtc));

    /// <summary>
    /// Elements and accessory routes that carry this plan id are removed before the plan row. The
    /// setups and track_panels tables are not touched by these statements.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken ct) => ContentSql.TransactionAsync(factory, async (c, t) =>
    {
        await ContentSql.CommandAsync(c,t,"DELETE FROM track_elements WHERE track_plan_id=@id",ct,("id",id));
        await ContentSql.CommandAsync(c,t,"DELETE FROM accessory_routes WHERE track_plan_id=@id",ct,("id",id));
        await ContentSql.CommandAsync(c, t, "DELETE FROM track_plans WHERE id = @id", ct, ("id", id));
    }, ct);

    private static TrackPanel MapPanel(MySqlDataReader row) => new(row.GetGuid("id"), row.GetGuid("track_plan_id"),
        ContentSql.Metadata(row), row.GetInt32("sort_order"), ContentSql.Time(row, "created_at_utc"), ContentSql.Time(row, "updated_at_utc"));

    /// <summary>
    /// Panels come back in sort_order, with id breaking ties.
    /// </summary>
    public Task<IReadOnlyList<TrackPanel>> ListPanelsAsync(Guid trackPlanId, CancellationToken ct) =>
        ContentSql.QueryAsync(factory, "SELECT * FROM track_panels WHERE track_plan_id = @plan ORDER BY sort_order, id", MapPanel, ct, ("plan", trackPlanId));

    /// <summary>
    /// Both ids must match, so a panel from another plan returns null.
    /// </summary>
    public async Task<TrackPanel?> GetPanelAsync(Guid trackPlanId, Guid panelId, CancellationToken ct) =>
        (await ContentSql.QueryAsync(factory, "SELECT * FROM track_panels WHERE track_plan_id = @plan AND id = @id", MapPanel, ct, ("plan", trackPlanId), ("id", panelId))).SingleOrDefault();

    /// <summary>
    /// Slugs are checked within one plan only, so the same panel slug in a different plan is not
    /// counted. exceptId excludes the panel being edited.
    /// </summary>
    public async Task<bool> PanelSlugExistsAsync(Guid trackPlanId, string slug, Guid exceptId, CancellationToken ct) =>
        (await ContentSql.QueryAsync(factory, "SELECT 1 FROM track_panels WHERE track_plan_id = @plan AND slug = @slug AND id <> @id", row => row.GetInt32(0), ct, ("plan", trackPlanId), ("slug", slug), ("id", exceptId))).Count > 0;

    /// <summary>
    /// On update track_plan_id appears only in the WHERE clause, so an update cannot move a panel
    /// to another plan, and a mismatched plan id changes no row. created_at_utc also keeps its
    /// stored value.
    /// </summary>
    public Task SavePanelAsync(TrackPanel value, bool create, CancellationToken ct) => ContentSql.ExecuteAsync(factory, create
        ? "INSERT INTO track_panels (id, track_plan_id, name, slug, description, sort_order, created_at_utc, updated_at_utc)\nVALUES (@id, @plan, @name, @slug, @description, @sort, @created, @updated)"
        : "UPDATE track_panels SET name = @name, slug = @slug, description = @description, sort_order = @sort, updated_at_utc = @updated\nWHERE id = @id AND track_plan_id = @plan", ct,
        ("id", value.Id), ("plan", value.TrackPlanId), ("name", value.Metadata.Name), ("slug", value.Metadata.Slug), ("description", value.Metadata.Description),
        ("sort", value.SortOrder), ("created", value.CreatedAtUtc), ("updated", value.UpdatedAtUtc));

    /// <summary>
    /// Only the track_panels row is deleted here, and only when it belongs to the given plan.
    /// </summary>
    public Task DeletePanelAsync(Guid trackPlanId, Guid panelId, CancellationToken ct) => ContentSql.ExecuteAsync(factory, "DELETE FROM track_panels WHERE track_plan_id = @plan AND id = @id", ct, ("plan", trackPlanId), ("id", panelId));
}
