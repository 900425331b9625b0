/*
 * Stores rolling stock libraries in MariaDB through the shared ContentSql helpers, which use the
 * injected connection factory, bind named parameters and turn each reader row into a result with a
 * mapper. Reads return LibraryOverview values that pair a library with a correlated subquery count
 * of the setups rows referencing it. Writes run one INSERT or UPDATE statement, chosen by the
 * caller.
 */
using System.Data.Common;
using MySqlConnector;
using PelroVik.Application;
using PelroVik.Domain;

namespace PelroVik.Infrastructure.MariaDb;

public sealed class MariaDbRollingStockLibraryRepository : IRollingStockLibraryRepository
{
    private MariaDbConnectionFactory connectionFactory;
    /// <summary>
    /// The shared query has no WHERE or ORDER BY, so GetAsync can append its own filter.
    /// </summary>
    private const string Select = """
        SELECT c.*, (SELECT COUNT(*) FROM setups s WHERE s.rolling_stock_library_id = c.id) AS setup_count
        FROM rolling_stock_libraries c
        """;

    public MariaDbRollingStockLibraryRepository(MariaDbConnectionFactory factory)
    {
        connectionFactory = factory;
    }

    /// <summary>
    /// Sorting by name and then id gives a stable order even when two libraries share a name.
    /// </summary>
    public Task<IReadOnlyList<LibraryOverview>> ListAsync(CancellationToken ct) =>
        ContentSql.QueryAsync(connectionFactory,
            """
            SELECT c.*, (SELECT COUNT(*) FROM setups s WHERE s.rolling_stock_library_id = c.id) AS setup_count
            FROM rolling_stock_libraries c ORDER BY c.name, c.id
            """, Map, ct);

    public async Task<LibraryOverview?> GetAsync(Guid id, CancellationToken ct)
    {
        var rows = await ContentSql.QueryAsync(connectionFactory, Select + " WHERE c.id = @id", Map, ct, ("id", id));
        // SingleOrDefault yields null when no row matches, and throws if more than one comes back.
        return rows.SingleOrDefault();
    }

    public async Task<bool> SlugExistsAsync(string slug, Guid exceptId, CancellationToken ct)
    {
        // The library's own id is excluded, so saving a library under its current slug is not
        // reported as a clash; any returned row means the slug is taken.
        var rows = await ContentSql.QueryAsync(connectionFactory, "SELECT 1 FROM rolling_stock_libraries WHERE slug = @slug AND id <> @id",
            row => row.GetInt32(0), ct, ("slug", slug), ("id", exceptId));
        return rows.Count > 0;
    }

    public Task SaveAsync(RollingStockLibrary value, bool create, CancellationToken ct) =>
        ContentSql.ExecuteAsync(
            connectionFactory,
            create
                ? """
                INSERT INTO rolling_stock_libraries (id, name, slug, description, created_at_utc, updated_at_utc)
                VALUES (@id, @name, @slug, @description, @created, @updated)
                """
                : """
                UPDATE rolling_stock_libraries SET name = @name, slug = @slug, description = @description, updated_at_utc = @updated
                WHERE id = @id
                """,
            ct,
            ("id", value.Id),
            ("name", value.Metadata.Name),
            ("slug", value.Metadata.Slug),
            ("description", value.Metadata.Description),
            ("created", value.CreatedAtUtc),
            ("updated", value.UpdatedAtUtc));

    public Task DeleteAsync(Guid id, CancellationToken ct) =>
        ContentSql.ExecuteAsync(connectionFactory, "DELETE FROM rolling_stock_libraries WHERE id = @id", ct, ("id", id));

    /// <summary>
    /// The setup_count column is the alias given to the subquery count.
    /// </summary>
    private static LibraryOverview Map(MySqlDataReader row) =>
        new(
            new RollingStockLibrary(
                row.GetGuid("id"),
                ContentSql.Metadata(row),
                ContentSql.Time(row, "created_at_utc"),
                ContentSql.Time(row, "updated_at_utc")),
            row.GetInt32("setup_count"));
}
