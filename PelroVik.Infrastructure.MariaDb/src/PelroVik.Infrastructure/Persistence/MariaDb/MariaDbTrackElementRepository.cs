/*
 * Loads and saves the drawing of one track panel: its plan, its revision counter and the elements
 * placed on it. GetAsync reads the panel and its elements in one left-joined query. SaveAsync
 * replaces the whole element set in a transaction after an optimistic revision check. Callers pass
 * the revision they got from GetAsync back to SaveAsync, and a mismatch means the panel changed in
 * between.
 */
namespace PelroVik.Infrastructure.MariaDb;

using PelroVik.Application;
using PelroVik.Domain;
using MySqlConnector;
using System.Data.Common;
using System.Text.Json;

public sealed class MariaDbTrackElementRepository(MariaDbConnectionFactory factory) : ITrackElementRepository
{
    public async Task<TrackPanelDrawing?> GetAsync(Guid panelId, CancellationToken ct)
    {
        // p.id is aliased to panel_id, so the plain id column is e.id. An empty panel still
        // returns one row with NULL element columns, which gives a null Element but keeps plan and
        // revision. Rows come back in drawing order: layer, then sort order, then id.
        var rows = await ContentSql.QueryAsync(factory, """
SELECT p.id AS panel_id,p.track_plan_id AS plan_id,p.revision,e.* FROM track_panels p
LEFT JOIN track_elements e ON e.track_panel_id=p.id WHERE p.id=@id ORDER BY e.layer,e.sort_order,e.id
""",r=>(
        Plan:r.GetGuid("plan_id"),Revision:r.GetInt64("revision"),
        Element:r.IsDBNull(r.GetOrdinal("id"))?null:new TrackElement(r.GetGuid("id"),panelId,RollingStockValues.Parse<TrackElementType>(r.GetString("element_type")),r.GetDouble("x"),r.GetDouble("y"),r.GetDouble("rotation"),r.GetDouble("width"),r.GetDouble("height"),r.GetInt32("layer"),r.GetInt32("sort_order"),OptionalId(r,"accessory_id"),OptionalId(r,"accessory_route_id"),OptionalId(r,"target_track_panel_id"),JsonSerializer.Deserialize<TrackElementConfiguration>(r.GetString("configuration")),ContentSql.Time(r,"created_at_utc"),ContentSql.Time(r,"updated_at_utc"))),ct,("id",panelId));
        // Zero rows means the panel itself does not exist. Every row repeats plan and revision, so
        // the first row supplies them. For example, 3 elements give 3 rows and an array of 3, and
        // no elements give 1 row and an empty array.
        if(rows.Count==0)return null;return new(panelId,rows[0].Plan,rows[0].Revision,rows.Where(r=>r.Element!=null).Select(r=>r.Element!).ToArray());
    }

    /// <summary>
    /// Nullable link columns become null Guids rather than failing in GetGuid.
    /// </summary>
    private static Guid? OptionalId(MySqlDataReader r,string name)=>r.IsDBNull(r.GetOrdinal(name))?null:r.GetGuid(name);

    public Task SaveAsync(TrackPanelDrawing value, long expectedRevision, CancellationToken ct) => ContentSql.TransactionAsync(factory,async(c,t)=>
    {
        // The revision is raised only if it still equals the expected value. Stored 4 with
        // expected 4 becomes 5 and affects one row. Stored 5, or a deleted panel, affects zero
        // rows and gives the 409 below.
        await using var revision = new MySqlCommand("UPDATE track_panels SET revision=revision+1 WHERE id=@id AND revision=@expected", c, t);
        revision.Parameters.AddWithValue("id", value.TrackPanelId.ToString()); revision.Parameters.AddWithValue("expected", expectedRevision);
        if(await revision.ExecuteNonQueryAsync(ct)!=1)throw new ContentException(409,"panel_changed","This panel has been changed or deleted.");
        // The delete-then-insert replaces the full set, so elements left out of value are removed;
        // each step uses the connection and transaction passed in.
        await ContentSql.CommandAsync(c,t,"DELETE FROM track_elements WHERE track_panel_id=@id",ct,("id",value.TrackPanelId));
        // track_plan_id comes from the drawing, not the element. The type is stored as its
        // RollingStockValues key, which GetAsync parses back. Configuration uses default
        // serializer options, matching the Deserialize call there.
        foreach(var element in value.Elements)await ContentSql.CommandAsync(c,t,
    "INSERT INTO track_elements (id,track_plan_id,track_panel_id,element_type,x,y,rotation,width,height,layer,sort_order,\n    accessory_id,accessory_route_id,target_track_panel_id,configuration,created_at_utc,updated_at_utc)\nVALUES (@id,@plan,@panel,@type,@x,@y,@rotation,@width,@height,@layer,@sort,@accessory,@route,@target,@config,@created,@updated)",ct,
    ("id",element.Id),("plan",value.TrackPlanId),("panel",value.TrackPanelId),("type",RollingStockValues.Key(element.ElementType)),("x",element.X),("y",element.Y),("rotation",element.Rotation),("width",element.Width),("height",element.Height),("layer",element.Layer),("sort",element.SortOrder),("accessory",element.AccessoryId),("route",element.AccessoryRouteId),("target",element.TargetTrackPanelId),("config",JsonSerializer.Serialize(element.Configuration)),("created",element.CreatedAtUtc),("updated",element.UpdatedAtUtc));
    },ct);
}
