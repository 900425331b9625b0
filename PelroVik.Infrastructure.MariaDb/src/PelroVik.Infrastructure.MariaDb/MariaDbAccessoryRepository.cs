/*
 * Stores accessories with their output addresses, and accessory routes with their ordered
 * commands, in MariaDB. Reads join each parent row to its child rows, map every joined row to a
 * parent plus an optional child, then group by parent id to rebuild one record holding the
 * non-null children. Saves run inside a ContentSql transaction callback: they insert or update the
 * parent row, delete all of its child rows and insert the current children, so the stored children
 * mirror the array passed in.
 */
using PelroVik.Application;
using PelroVik.Domain;
using System.Text.Json;

namespace PelroVik.Infrastructure.MariaDb;

public sealed class MariaDbAccessoryRepository(MariaDbConnectionFactory factory) : IAccessoryRepository
{
    /// <summary>
    /// The LEFT JOIN keeps accessories without addresses: each yields one row whose d columns are
    /// null, while an accessory with n addresses yields n rows that repeat the accessory columns.
    /// </summary>
    private const string Select = """
        SELECT a.*, d.output_index, d.address, d.output FROM accessories a
        LEFT JOIN accessory_addresses d ON d.accessory_id=a.id
        """;

    public Task<IReadOnlyList<Accessory>> ListAsync(Guid trackPlanId, CancellationToken ct) =>
        ReadAsync("a.track_plan_id", trackPlanId, ct);

    /// <summary>
    /// Yields null when no accessory row matches the id.
    /// </summary>
    public async Task<Accessory?> GetAsync(Guid id, CancellationToken ct) =>
        (await ReadAsync("a.id", id, ct)).SingleOrDefault();

    /// <summary>
    /// column is spliced into the SQL text, so callers pass only fixed column names, while the id
    /// goes in as a parameter. GroupBy keeps the order in which ids first appear, so the list
    /// follows sort_order, name and id, with addresses ordered by output_index. Example: an
    /// accessory with addresses at index 0 and 1 gives two rows, one group and two addresses; an
    /// accessory with none gives one row whose null address is filtered out, leaving an empty
    /// array.
    /// </summary>
    private async Task<IReadOnlyList<Accessory>> ReadAsync(string column, Guid id, CancellationToken ct) =>
        (await ContentSql.QueryAsync(factory,
            $"{Select} WHERE {column}=@id ORDER BY a.sort_order,a.name,a.id,d.output_index",
            r => (new Accessory(r.GetGuid("id"), r.GetGuid("track_plan_id"),
                new AccessoryData(r.GetString("name"), r.GetString("short_name"), r.GetString("description"),
                RollingStockValues.Parse<AccessoryType>(r.GetString("accessory_type")),
                r.IsDBNull(r.GetOrdinal("turnout_type")) ? null : RollingStockValues.Parse<TurnoutType>(r.GetString("turnout_type")),
                [], r.GetBoolean("active"), r.GetInt32("sort_order"), r.GetInt32("signal_aspect_count"),
                r.IsDBNull(r.GetOrdinal("state_mappings_json")) ? null : JsonSerializer.Deserialize<AccessoryStateDigitalMapping[]>(r.GetString("state_mappings_json")),
                RollingStockValues.Parse<SignalType>(r.GetString("signal_type"))),
                ContentSql.Time(r, "created_at_utc"), ContentSql.Time(r, "updated_at_utc")),
            r.IsDBNull(r.GetOrdinal("output_index")) ? null : new AccessoryAddress(
                r.GetInt32("output_index"), r.GetInt32("address"),
                r.IsDBNull(r.GetOrdinal("output")) ? null : r.GetInt32("output"))), ct, ("id", id)))
            .GroupBy(r => r.Item1.Id).Select(g => g.First().Item1 with
            { Data = g.First().Item1.Data with { Addresses = g.Where(r => r.Item2 is not null).Select(r => r.Item2!).ToArray() } })
            .ToArray();

    public Task SaveAsync(Accessory value, bool create, CancellationToken ct) =>
        ContentSql.TransactionAsync(factory, async (c, t) =>
        {
            var data = value.Data;
            // On update, every track element bound to this accessory must still accept the new
            // accessory type. A relay, light or other accessory satisfies an "accessory" element,
            // and an unlisted element type never passes. The first mismatch throws a 409 before
            // anything is written.
            if (!create)
            {
                // The await using on the reader ends with this block, so the reader is disposed
                // before the next command runs on the same connection.
                await using var bindings = new MySqlConnector.MySqlCommand(
                    "SELECT element_type FROM track_elements WHERE accessory_id=@id", c, t);
                bindings.Parameters.AddWithValue("id", value.Id.ToString());
                await using var reader = await bindings.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) { var ok = reader.GetString(0) switch
        {
                        "turnout" => data.AccessoryType == AccessoryType.Turnout,
                        "signal" => data.AccessoryType == AccessoryType.Signal,
                        "accessory" => data.AccessoryType is AccessoryType.Relay or AccessoryType.Light or AccessoryType.Other,
                        _ => false
                    };
                    if (!ok) throw new ContentException(409, "track_binding", "Track elements still require this accessory type.");
                }
            }
            // The UPDATE leaves track_plan_id and created_at_utc untouched, so @plan and @created
            // only matter on create. Enums are stored as their RollingStockValues keys. A missing
            // turnout type or missing state mappings is stored as null, and mappings are otherwise
            // stored as JSON text.
            await ContentSql.CommandAsync(c, t, create ? """
            INSERT INTO accessories (id,track_plan_id,name,short_name,description,accessory_type,turnout_type,active,sort_order,created_at_utc,updated_at_utc,signal_aspect_count,state_mappings_json,signal_type)
            VALUES (@id,@plan,@name,@short,@description,@type,@turnout,@active,@order,@created,@updated,@aspects,@mappings,@signal)
            """ : """
            UPDATE accessories SET name=@name,short_name=@short,description=@description,accessory_type=@type,turnout_type=@turnout,
                active=@active,sort_order=@order,updated_at_utc=@updated,signal_aspect_count=@aspects,state_mappings_json=@mappings,signal_type=@signal WHERE id=@id
            """, ct,
            ("id", value.Id), ("plan", value.TrackPlanId), ("name", data.Name), ("short", data.ShortName), ("description", data.Description),
            ("type", RollingStockValues.Key(data.AccessoryType)),
            ("turnout", data.TurnoutType.HasValue ? RollingStockValues.Key(data.TurnoutType.Value) : null),
            ("active", data.Active), ("order", data.SortOrder), ("created", value.CreatedAtUtc), ("updated", value.UpdatedAtUtc),
            ("aspects", data.SignalAspectCount), ("mappings", data.StateMappings is null ? null : JsonSerializer.Serialize(data.StateMappings)),
            ("signal", RollingStockValues.Key(data.SignalType)));
            // Addresses are replaced wholesale: all old rows go first, then one row per current
            // address, so an empty Addresses array leaves the accessory with none.
            await ContentSql.CommandAsync(c, t, "DELETE FROM accessory_addresses WHERE accessory_id=@id", ct, ("id", value.Id));
            foreach (var a in data.Addresses) await ContentSql.CommandAsync(c, t, """
            INSERT INTO accessory_addresses (accessory_id,output_index,address,output) VALUES (@id,@index,@address,@output)
            """, ct, ("id", value.Id), ("index", a.Index), ("address", a.Address), ("output", a.Output));
        }, ct);

    public Task DeleteAsync(Guid id, CancellationToken ct) =>
        ContentSql.ExecuteAsync(factory, "DELETE FROM accessories WHERE id=@id", ct, ("id", id));

    public Task<IReadOnlyList<AccessoryRoute>> ListRoutesAsync(Guid trackPlanId, CancellationToken ct) =>
        ReadRoutesAsync("r.track_plan_id", trackPlanId, ct);

    /// <summary>
    /// Yields null when no route matches the id.
    /// </summary>
    public async Task<AccessoryRoute?> GetRouteAsync(Guid id, CancellationToken ct) =>
        (await ReadRoutesAsync("r.id", id, ct)).SingleOrDefault();

    /// <summary>
    /// Uses the same join-and-group scheme as ReadAsync. The command id is aliased to command_id so
    /// it does not clash with r.id. A route without commands gives one row with null command
    /// columns and ends with an empty Commands array, and commands come out ordered by sequence. A
    /// null button_color maps to null.
    /// </summary>
    private async Task<IReadOnlyList<AccessoryRoute>> ReadRoutesAsync(string column, Guid id, CancellationToken ct) =>
        (await ContentSql.QueryAsync(factory, $"""
            SELECT r.*, c.id AS command_id,c.accessory_id,c.target_state,c.sequence FROM accessory_routes r
            LEFT JOIN accessory_route_commands c ON c.accessory_route_id=r.id WHERE {column}=@id ORDER BY r.sort_order,r.name,r.id,c.sequence
            """, r => (new AccessoryRoute(r.GetGuid("id"), r.GetGuid("track_plan_id"), r.GetString("name"), r.GetString("description"),
            r.GetInt32("sort_order"), [], ContentSql.Time(r, "created_at_utc"), ContentSql.Time(r, "updated_at_utc"),
            r.GetBoolean("toggleable"), r.IsDBNull(r.GetOrdinal("button_color")) ? null : r.GetString("button_color")), r.IsDBNull(r.GetOrdinal("command_id")) ? null : new AccessoryRouteCommand(r.GetGuid("command_id"), r.GetGuid("id"),
            r.GetGuid("accessory_id"), RollingStockValues.Parse<AccessoryPosition>(r.GetString("target_state")), r.GetInt32("sequence"))), ct, ("id", id)))
            .GroupBy(r => r.Item1.Id).Select(g => g.First().Item1 with { Commands = g.Where(r => r.Item2 is not null).Select(r => r.Item2!).ToArray() })
            .ToArray();

    public Task SaveRouteAsync(AccessoryRoute value, bool create, CancellationToken ct) =>
        ContentSql.TransactionAsync(factory, async (c, t) =>
        {
            // As with accessories, the UPDATE does not change track_plan_id or created_at_utc.
            await ContentSql.CommandAsync(c, t, create ? """
            INSERT INTO accessory_routes (id,track_plan_id,name,description,sort_order,created_at_utc,updated_at_utc,toggleable,button_color)
            VALUES (@id,@plan,@name,@description,@order,@created,@updated,@toggleable,@color)
            """ : """
            UPDATE accessory_routes SET name=@name,description=@description,sort_order=@order,updated_at_utc=@updated,toggleable=@toggleable,button_color=@color WHERE id=@id
            """, ct, ("id", value.Id), ("plan", value.TrackPlanId), ("name", value.Name), ("description", value.Description),
        ("order", value.SortOrder), ("created", value.CreatedAtUtc), ("updated", value.UpdatedAtUtc), ("toggleable", value.Toggleable), ("color", value.ButtonColor));
            // Commands are replaced wholesale: old rows are deleted, then each command is inserted
            // with its own id, the route's plan id and its target state key, so the stored set
            // matches value.Commands.
            await ContentSql.CommandAsync(c, t, "DELETE FROM accessory_route_commands WHERE accessory_route_id=@id", ct, ("id", value.Id));
            foreach (var command in value.Commands) await ContentSql.CommandAsync(c, t, """
            INSERT INTO accessory_route_commands (id,accessory_route_id,track_plan_id,accessory_id,target_state,sequence)
            VALUES (@id,@route,@plan,@accessory,@state,@sequence)
            """, ct, ("id", command.Id), ("route", value.Id), ("plan", value.TrackPlanId), ("accessory", command.AccessoryId), 
                ("state", RollingStockValues.Key(command.TargetState)), ("sequence", command.Sequence));
        }, ct);

    public Task DeleteRouteAsync(Guid id, CancellationToken ct) =>
        ContentSql.ExecuteAsync(factory, "DELETE FROM accessory_routes WHERE id=@id", ct, ("id", id));
}
