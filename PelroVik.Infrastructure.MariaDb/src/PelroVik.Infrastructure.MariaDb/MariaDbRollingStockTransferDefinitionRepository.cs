/*
 * Persists rolling stock transfer definitions in the rolling_stock_transfer_definitions table,
 * keeping each definition's column mappings as one JSON text column. Reads go through
 * ContentSql.QueryAsync, with Map turning each row into a record. Writes go through
 * ContentSql.ExecuteAsync with named parameters. Rows flagged is_built_in are listed first, and
 * the WHERE clauses of update and delete skip them, so only non-built-in definitions can be
 * changed or removed.
 */
using PelroVik.Application;
using MySqlConnector;
using System.Data.Common;
using System.Text.Json;

namespace PelroVik.Infrastructure.MariaDb;

public sealed class MariaDbRollingStockTransferDefinitionRepository(MariaDbConnectionFactory factory) : IRollingStockTransferDefinitionRepository
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching; the same options
    /// serialize in SaveAsync and deserialize in Map, so stored mappings round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// DESC on is_built_in puts built-in rows (true) first, then name order, with id breaking ties
    /// so equal names keep a stable order.
    /// </summary>
    public Task<IReadOnlyList<RollingStockTransferDefinition>> ListAsync(CancellationToken cancellationToken) => ContentSql.QueryAsync(factory, "SELECT * FROM rolling_stock_transfer_definitions ORDER BY is_built_in DESC,name,id", Map, cancellationToken);
    /// <summary>
    /// Null when no row matches; SingleOrDefault throws if more than one row comes back.
    /// </summary>
    public async Task<RollingStockTransferDefinition?> GetAsync(Guid id, CancellationToken cancellationToken) => (await ContentSql.QueryAsync(factory, "SELECT * FROM rolling_stock_transfer_definitions WHERE id=@id", Map, cancellationToken, ("id", id))).SingleOrDefault();
    public Task SaveAsync(RollingStockTransferDefinition value, bool create, CancellationToken cancellationToken)
    {
        var mappings = JsonSerializer.Serialize(value.Mappings, Json);
        // The is_built_in=false guard makes an update of a built-in row match no rows;
        // created_at_utc and is_built_in keep their stored values.
        if (!create) return ContentSql.ExecuteAsync(factory, "UPDATE rolling_stock_transfer_definitions SET name=@name,format=@format,delimiter=@delimiter,\n    has_header=@header,sheet_name=@sheet,mappings_json=@mappings,updated_at_utc=@updated\nWHERE id=@id AND is_built_in=false", cancellationToken, ("id", value.Id), ("name", value.Name), ("format", value.Format), ("delimiter", value.Delimiter), ("header", value.HasHeader), ("sheet", value.SheetName), ("mappings", mappings), ("updated", value.UpdatedAtUtc));
        return ContentSql.ExecuteAsync(factory, "INSERT INTO rolling_stock_transfer_definitions\n    (id,name,format,delimiter,has_header,sheet_name,mappings_json,is_built_in,created_at_utc,updated_at_utc)\nVALUES (@id,@name,@format,@delimiter,@header,@sheet,@mappings,@builtIn,@created,@updated)", cancellationToken, ("id", value.Id), ("name", value.Name), ("format", value.Format), ("delimiter", value.Delimiter), ("header", value.HasHeader), ("sheet", value.SheetName), ("mappings", mappings), ("builtIn", value.IsBuiltIn), ("created", value.CreatedAtUtc), ("updated", value.UpdatedAtUtc));
    }
    /// <summary>
    /// Built-in rows are never deleted by this statement, since it matches only is_built_in=false.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken) => ContentSql.ExecuteAsync(factory, "DELETE FROM rolling_stock_transfer_definitions WHERE id=@id AND is_built_in=false", cancellationToken, ("id", id));
    /// <summary>
    /// A NULL sheet_name becomes null. Mappings JSON that parses to null, such as the text null,
    /// raises InvalidDataException, while malformed JSON fails inside the deserializer.
    /// </summary>
    private static RollingStockTransferDefinition Map(MySqlDataReader row) => new(row.GetGuid("id"), row.GetString("name"), row.GetString("format"), row.GetString("delimiter"), row.GetBoolean("has_header"), row["sheet_name"] is DBNull ? null : row.GetString("sheet_name"), JsonSerializer.Deserialize<RollingStockTransferMapping[]>(row.GetString("mappings_json"), Json) ?? throw new InvalidDataException("Stored transfer definition has invalid mappings."), row.GetBoolean("is_built_in"), ContentSql.Time(row, "created_at_utc"), ContentSql.Time(row, "updated_at_utc"));
}
