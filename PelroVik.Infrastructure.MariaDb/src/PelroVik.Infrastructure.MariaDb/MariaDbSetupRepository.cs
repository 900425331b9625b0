/*
 * Stores setups and reads each back as a ResolvedSetup carrying the id, name and slug of its
 * rolling stock library and, when one is set, of its track plan. Every read shares the Select text
 * and appends its own WHERE or ORDER BY, and Map builds the result from one joined row. The inner
 * join drops setups whose library row is missing. The left join keeps setups that have no plan.
 * Writes pass one parameter set to either the INSERT or the UPDATE.
 */
namespace PelroVik.Infrastructure.MariaDb;

using PelroVik.Application;
using PelroVik.Domain;
using MySqlConnector;
using System.Data.Common;

public sealed class MariaDbSetupRepository : ISetupRepository
{
    private readonly MariaDbConnectionFactory factory;

    /// <summary>
    /// Joined columns are aliased because s.* already has name and slug columns that would
    /// otherwise clash.
    /// </summary>
    private const string Select = """
SELECT s.*, l.name AS library_name, l.slug AS library_slug, p.name AS plan_name, p.slug AS plan_slug
FROM setups s
INNER JOIN rolling_stock_libraries l ON l.id = s.rolling_stock_library_id
LEFT JOIN track_plans p ON p.id = s.track_plan_id
""";

    public MariaDbSetupRepository(MariaDbConnectionFactory factory) => this.factory = factory;

    private static ResolvedSetup Map(MySqlDataReader row)
    {
        var metadata=ContentSql.Metadata(row);
    // A NULL track_plan_id yields both a null plan id and a null plan reference. plan_name and
    // plan_slug are read only when the id is present, because the left join leaves them NULL
    // otherwise.
    return new(new(row.GetGuid("id"), metadata, row.GetGuid("rolling_stock_library_id"),
        row.IsDBNull(row.GetOrdinal("track_plan_id"))?null:row.GetGuid("track_plan_id"),
        ContentSql.Time(row,"created_at_utc"),ContentSql.Time(row,"updated_at_utc")),
        new(row.GetGuid("rolling_stock_library_id"),row.GetString("library_name"),row.GetString("library_slug")),
        row.IsDBNull(row.GetOrdinal("track_plan_id"))?null:new(row.GetGuid("track_plan_id"),row.GetString("plan_name"),row.GetString("plan_slug")));
}

    /// <summary>
    /// Ordering by id after name keeps setups that share a name in a stable order.
    /// </summary>
    public Task<IReadOnlyList<ResolvedSetup>> ListAsync(CancellationToken ct) =>
        ContentSql.QueryAsync(factory, Select + " ORDER BY s.name, s.id", Map, ct);

    public async Task<ResolvedSetup?> GetAsync(Guid id, CancellationToken ct) =>
        (await ContentSql.QueryAsync(factory, Select + " WHERE s.id = @id", Map, ct, ("id", id))).SingleOrDefault();

    /// <summary>
    /// Null when no setup has the slug; SingleOrDefault throws if several do.
    /// </summary>
    public async Task<ResolvedSetup?> GetBySlugAsync(string slug, CancellationToken ct) =>
        (await ContentSql.QueryAsync(factory, Select + " WHERE s.slug = @slug", Map, ct, ("slug", slug))).SingleOrDefault();

    /// <summary>
    /// exceptId excludes the setup being edited, so keeping its own slug is not a clash. For
    /// example, an id not in the table checks every setup.
    /// </summary>
    public async Task<bool> SlugExistsAsync(string slug, Guid exceptId, CancellationToken ct) =>
        (await ContentSql.QueryAsync(factory, "SELECT 1 FROM setups WHERE slug = @slug AND id <> @id",
            row => row.GetInt32(0), ct, ("slug", slug), ("id", exceptId))).Count > 0;

    public Task SaveAsync(Setup value, bool create, CancellationToken ct) => ContentSql.ExecuteAsync(factory, create
        ? "INSERT INTO setups (id, name, slug, description, rolling_stock_library_id, track_plan_id, created_at_utc, updated_at_utc)\nVALUES (@id, @name, @slug, @description, @library, @plan, @created, @updated)"
        : "UPDATE setups SET name = @name, slug = @slug, description = @description,\nrolling_stock_library_id = @library, track_plan_id = @plan, updated_at_utc = @updated WHERE id = @id", ct,
        ("id", value.Id), ("name", value.Metadata.Name), ("slug", value.Metadata.Slug), ("description", value.Metadata.Description),
        ("library", value.RollingStockLibraryId), ("plan", value.TrackPlanId), ("created", value.CreatedAtUtc), ("updated", value.UpdatedAtUtc));

    public Task DeleteAsync(Guid id, CancellationToken ct) => ContentSql.ExecuteAsync(factory, "DELETE FROM setups WHERE id = @id", ct, ("id", id));
}
