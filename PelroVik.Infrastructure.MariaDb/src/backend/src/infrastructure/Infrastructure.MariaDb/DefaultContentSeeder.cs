/*
 * Seeds starter content once per installation, guarded by the status column of row 1 in
 * installation_defaults. Inside one transaction, InitializeAsync locks that row and continues only
 * while the status is "pending". It then checks whether any user content or an active setup
 * already exists. If nothing exists, CreateAsync inserts a linked set of starter rows and track
 * elements. The status is then set to "completed" or "skipped", so later starts do nothing, and
 * everything commits together.
 */
namespace PelroVik.Infrastructure.MariaDb;

using PelroVik.Domain;

using MySqlConnector;

internal static class DefaultContentSeeder
{
    internal static async Task InitializeAsync(MySqlConnection connection, DateTimeOffset now, CancellationToken ct)
    {
        await using var transaction = await connection.BeginTransactionAsync(ct);
        await using var status = new MySqlCommand(
            "SELECT status FROM installation_defaults WHERE id=1 FOR UPDATE", connection, transaction);
        // FOR UPDATE makes a concurrent initializer wait on this row until the commit, after which
        // it no longer sees "pending". A missing row returns null, which is not "pending", so the
        // method returns and the transaction is disposed uncommitted.
        if (await status.ExecuteScalarAsync(ct) as string is not "pending") return;
        await using var populated = new MySqlCommand(
            """
            SELECT EXISTS (SELECT 1 FROM rolling_stock_libraries) OR EXISTS (SELECT 1 FROM track_plans)
                OR EXISTS (SELECT 1 FROM setups) OR EXISTS (SELECT 1 FROM digital_systems)
                OR EXISTS (SELECT 1 FROM system_settings WHERE setting_key='active_setup_id');
            """,
            connection, transaction);
        // The OR of the EXISTS tests comes back as 1 or 0. One row in any of the checked tables is
        // enough to skip seeding.
        var skip = Convert.ToBoolean(await populated.ExecuteScalarAsync(ct));
        if (!skip) await CreateAsync(connection, transaction, now, ct);
        await ContentSql.CommandAsync(
            connection, transaction,
            "UPDATE installation_defaults SET status=@status WHERE id=1", ct, ("status", skip ? "skipped" : "completed"));
        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Every starter row is written with the same timestamp and through the caller's transaction,
    /// so if any insert or Validate call fails, nothing from the seed is committed.
    /// </summary>
    private static async Task CreateAsync(
        MySqlConnection c, MySqlTransaction t, DateTimeOffset now, CancellationToken ct)
    {
        // These ids are created up front because later statements reuse them as foreign keys. For
        // example, the setup points at the library and plan, and both accessories are referenced
        // by their addresses and by the track elements. The decoder and function ids are
        // referenced nowhere else, so they are made inline.
        var library = Guid.NewGuid();
        var plan = Guid.NewGuid();
        var panel = Guid.NewGuid();
        var setup = Guid.NewGuid();
        var loco = Guid.NewGuid();
        var west = Guid.NewGuid();
        var east = Guid.NewGuid();
        await ContentSql.CommandAsync(c, t, """
            INSERT INTO rolling_stock_libraries (id,name,slug,description,created_at_utc,updated_at_utc)
                VALUES (@library,'Rollmaterial','rollmaterial','',@now,@now);
            INSERT INTO track_plans (id,name,slug,description,created_at_utc,updated_at_utc)
                VALUES (@plan,'Bahnhof','bahnhof','',@now,@now);
            INSERT INTO track_panels (id,track_plan_id,name,slug,description,sort_order,revision,created_at_utc,updated_at_utc)
                VALUES (@panel,@plan,'Bahnhof','bahnhof','',0,1,@now,@now);
            INSERT INTO setups (id,name,slug,description,rolling_stock_library_id,track_plan_id,created_at_utc,updated_at_utc)
                VALUES (@setup,'Start','start','',@library,@plan,@now,@now);
            INSERT INTO locomotives (id,rolling_stock_library_id,name,short_name,manufacturer,model,railway_company,road_number,
                description,favorite,active,sort_order,locomotive_type,visual_type,symbol_key,symbol_color,created_at_utc,updated_at_utc)
                VALUES (@loco,@library,'Lok 3','Lok 3','','','','','',1,1,0,'unknown','standard-symbol','electric-classic','#368B73',@now,@now);
            INSERT INTO locomotive_decoders (id,locomotive_id,manufacturer,model,protocol,address,speed_steps,notes,created_at_utc,updated_at_utc)
                VALUES (@decoder,@loco,'','','dcc',3,128,'',@now,@now);
            INSERT INTO locomotive_functions (id,locomotive_id,rolling_stock_library_id,function_number,name,icon_type,icon_key,mode,sort_order,created_at_utc,updated_at_utc)
                VALUES (@function,@loco,@library,0,'Licht','built-in','light','toggle',0,@now,@now);
            INSERT INTO accessories (id,track_plan_id,name,short_name,description,accessory_type,turnout_type,active,sort_order,created_at_utc,updated_at_utc)
                VALUES (@west,@plan,'Weiche 1','W1','','turnout','right',1,0,@now,@now),
                       (@east,@plan,'Weiche 2','W2','','turnout','left',1,1,@now,@now);
            INSERT INTO accessory_addresses (accessory_id,output_index,address) VALUES (@west,0,1),(@east,0,2);
            INSERT INTO system_settings (setting_key,setting_value,updated_at_utc) VALUES ('active_setup_id',@setup,@now);
            """, ct,
            ("library", library), ("plan", plan), ("panel", panel), ("setup", setup), ("loco", loco),
            ("decoder", Guid.NewGuid()), ("function", Guid.NewGuid()), ("west", west), ("east", east), ("now", now));
        var elements = new List<TrackElement>();
        // The sort order is the element's position in the list, so elements are numbered 0, 1, 2
        // and so on in the order added. The configuration flag is true when the element has a
        // label or an accessory. Each element is validated before it is stored.
        void Add(
            TrackElementType type, double x, double y, double rotation = 0, Guid? accessory = null,
            string label = "", string variant = "normal", int width = 2, int height = 2, int layer = 1)
            => elements.Add(new TrackElement(
                    Guid.NewGuid(), panel, type, x, y, rotation, width, height, layer, elements.Count, accessory,
                    null, null, new TrackElementConfiguration(label, variant, label.Length > 0 || accessory is not null), now, now)
                .Validate());
        // Worked order: the two turnouts get sort 0 and 1 and are linked to the west and east
        // accessories, so their flag is true. The curves get 2 and 3. The upper straights get 4 to
        // 10, with x=8 as sort 7 labelled "Gleis 1". The lower straights get 11 to 13, with x=8 as
        // sort 12 labelled "Gleis 2". The text element gets 14.
        Add(TrackElementType.Turnout, 2, 2, accessory: west);
        Add(TrackElementType.Turnout, 14, 2, 180, east);
        Add(TrackElementType.Curve, 4, 4, 180, variant: "right-45");
        Add(TrackElementType.Curve, 12, 4, variant: "left-45");
        foreach (var x in new[] { 0, 4, 6, 8, 10, 12, 16 })
            Add(TrackElementType.Straight, x, 2, label: x == 8 ? "Gleis 1" : "");
        foreach (var x in new[] { 6, 8, 10 })
            Add(TrackElementType.Straight, x, 4, label: x == 8 ? "Gleis 2" : "");
        // The text element sits on layer 0 with a 6×1 size, unlike the default 2×2 on layer 1. It
        // has no label and no accessory, so its flag is false.
        Add(TrackElementType.Text, 6, 3.2, width: 6, height: 1, layer: 0);
        // Each element is inserted with its own command. A null AccessoryId becomes SQL NULL
        // through Bind, and the configuration is stored as JSON serialized with System.Text.Json's
        // default settings.
        foreach (var element in elements)
            await ContentSql.CommandAsync(c, t, """
                INSERT INTO track_elements (id,track_plan_id,track_panel_id,element_type,x,y,rotation,width,height,layer,sort_order,
                    accessory_id,configuration,created_at_utc,updated_at_utc)
                VALUES (@id,@plan,@panel,@type,@x,@y,@rotation,@width,@height,@layer,@sort,@accessory,@config,@now,@now)
                """, ct,
                ("id", element.Id), ("plan", plan), ("panel", panel), ("type", element.ElementType.Key()),
                ("x", element.X), ("y", element.Y), ("rotation", element.Rotation), ("width", element.Width),
                ("height", element.Height), ("layer", element.Layer), ("sort", element.SortOrder),
                ("accessory", element.AccessoryId),
                ("config", System.Text.Json.JsonSerializer.Serialize(element.Configuration)), ("now", now));
    }
}
