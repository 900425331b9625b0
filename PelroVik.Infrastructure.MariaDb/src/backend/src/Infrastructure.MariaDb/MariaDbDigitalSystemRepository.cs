/*
 * Translates digital systems, their assignments to setups, and locomotive and accessory bindings
 * between MariaDB tables and domain records. Map turns one digital_systems row into a
 * DigitalSystem, and both the plain queries and the setup join use it. Setup roles are kept as
 * four boolean columns: writes split the flags with HasFlag and Roles rebuilds them on read. An
 * accessory binding spans two tables, a header row plus ordered command rows. Saving rewrites all
 * the command rows, and reading groups them back by logical state.
 */
using PelroVik.Application;
using PelroVik.Domain;
using MySqlConnector;
using System.Data.Common;

namespace PelroVik.Infrastructure.MariaDb;

public sealed class MariaDbDigitalSystemRepository(MariaDbConnectionFactory factory) : IDigitalSystemRepository
{
    /// <summary>
    /// Map reads columns by name, so the column order behind the star doesn't matter. Extra columns
    /// added by the setup join are simply not read.
    /// </summary>
    private const string Select = "SELECT * FROM digital_systems";

    /// <summary>
    /// Nullable columns are tested for DBNull before the typed getter is called, because the typed
    /// getters don't return null. Metadata and the two timestamps are read through the ContentSql
    /// helpers.
    /// </summary>
    private static DigitalSystem Map(MySqlDataReader row) => new(row.GetGuid("id"),
        ContentSql.Metadata(row), row.GetString("system_type"), row.GetGuid("adapter_id"), row.GetBoolean("enabled"),
        ContentSql.Time(row,"created_at_utc"), ContentSql.Time(row,"updated_at_utc"),
        row.GetInt32("turnout_command_interval_ms"), row["connection_host"] is DBNull ? null : row.GetString("connection_host"),
        row["connection_port"] is DBNull ? null : row.GetInt32("connection_port"),
        row["control_policy"] is DBNull ? null : row.GetString("control_policy"));

    /// <summary>
    /// The id tiebreaker keeps the order stable when two systems share a name.
    /// </summary>
    public Task<IReadOnlyList<DigitalSystem>> ListAsync(CancellationToken ct) =>
        ContentSql.QueryAsync(factory, Select+" ORDER BY name,id", Map, ct);

    /// <summary>
    /// An empty result gives null. SingleOrDefault throws if more than one row comes back.
    /// </summary>
    public async Task<DigitalSystem?> GetAsync(Guid id, CancellationToken ct) =>
        (await ContentSql.QueryAsync(factory, Select+" WHERE id=@id", Map, ct, ("id",id))).SingleOrDefault();

    /// <summary>
    /// Rows with id equal to exceptId are excluded, so a record being edited does not clash with
    /// its own slug. Any remaining row means the slug is taken.
    /// </summary>
    public async Task<bool> SlugExistsAsync(string slug, Guid exceptId, CancellationToken ct) =>
        (await ContentSql.QueryAsync(factory, "SELECT 1 FROM digital_systems WHERE slug=@slug AND id<>@id", r=>r.GetInt32(0), ct,
            ("slug",slug),("id",exceptId))).Count > 0;

    public Task SaveAsync(DigitalSystem value, bool create, CancellationToken ct) => ContentSql.ExecuteAsync(factory, create
        ? """
          INSERT INTO digital_systems (id,name,slug,description,system_type,adapter_id,enabled,created_at_utc,updated_at_utc,turnout_command_interval_ms,connection_host,connection_port,control_policy)
          VALUES (@id,@name,@slug,@description,@type,@adapter,@enabled,@created,@updated,@interval,@host,@port,@policy)
          """
        : """
          UPDATE digital_systems SET name=@name,slug=@slug,description=@description,system_type=@type,adapter_id=@adapter,
          enabled=@enabled,updated_at_utc=@updated,turnout_command_interval_ms=@interval,connection_host=@host,connection_port=@port,control_policy=@policy WHERE id=@id
          """, ct,
        ("id",value.Id),("name",value.Metadata.Name),("slug",value.Metadata.Slug),("description",value.Metadata.Description),
        ("type",value.Type),("adapter",value.AdapterId),("enabled",value.Enabled),("created",value.CreatedAtUtc),
        ("updated",value.UpdatedAtUtc),("interval",value.TurnoutCommandIntervalMs),("host",value.ConnectionHost),
        ("port",value.ConnectionPort),("policy",value.ControlPolicy));

    public Task DeleteAsync(Guid id, CancellationToken ct) =>
        ContentSql.ExecuteAsync(factory, "DELETE FROM digital_systems WHERE id=@id", ct, ("id",id));

    /// <summary>
    /// The join returns every digital_systems column plus the assignment columns. Map reads the
    /// system part, Roles reads the four flags, and setupId comes from the argument rather than the
    /// row. Rows are ordered by system name, not by system_index.
    /// </summary>
    public Task<IReadOnlyList<SetupDigitalSystem>> ListSetupSystemsAsync(Guid setupId, CancellationToken ct) => ContentSql.QueryAsync(factory, """
        SELECT d.*, s.locomotive_control, s.accessory_control, s.feedback, s.track_power, s.system_index
        FROM setup_digital_systems s INNER JOIN digital_systems d ON d.id=s.digital_system_id
        WHERE s.setup_id=@setup ORDER BY d.name,d.id
        """, row => new SetupDigitalSystem(setupId, Map(row), Roles(row), row.GetInt32("system_index")), ct, ("setup",setupId));

    /// <summary>
    /// This is a replace-all: every existing assignment for the setup is deleted, then each given
    /// one is inserted. All the statements share the connection and transaction handed to the
    /// delegate, and an empty list leaves the setup with no assignments.
    /// </summary>
    public Task ReplaceSetupSystemsAsync(Guid setupId, IReadOnlyList<SetupDigitalSystem> assignments, CancellationToken ct) =>
        ContentSql.TransactionAsync(factory, async (connection,transaction) =>
        {
            await ContentSql.CommandAsync(connection,transaction,"DELETE FROM setup_digital_systems WHERE setup_id=@setup",ct,("setup",setupId));
            foreach (var assignment in assignments)
                await ContentSql.CommandAsync(connection,transaction,"""
                    INSERT INTO setup_digital_systems (setup_id,digital_system_id,locomotive_control,accessory_control,feedback,track_power,system_index)
                    VALUES (@setup,@system,@locomotive,@accessory,@feedback,@power,@index)
                    """, ct,("setup",setupId),("system",assignment.DigitalSystem.Id),
                        ("locomotive", assignment.Roles.HasFlag(DigitalSystemRole.LocomotiveControl)),
                        ("accessory", assignment.Roles.HasFlag(DigitalSystemRole.AccessoryControl)),
                        ("feedback", assignment.Roles.HasFlag(DigitalSystemRole.Feedback)),
                        ("power", assignment.Roles.HasFlag(DigitalSystemRole.TrackPower)),
                        ("index", assignment.SystemIndex));
        }, ct);

    /// <summary>
    /// Only speed_steps and external_reference may be null. A missing row gives null, and more than
    /// one matching row throws in SingleOrDefault.
    /// </summary>
    public async Task<LocomotiveDigitalBinding?> GetLocomotiveBindingAsync(Guid locomotiveId, Guid digitalSystemId, CancellationToken ct) =>
        (await ContentSql.QueryAsync(factory, "SELECT * FROM locomotive_digital_bindings WHERE locomotive_id=@entity AND digital_system_id=@system", row => new LocomotiveDigitalBinding(
            row.GetGuid("locomotive_id"),row.GetGuid("digital_system_id"),row.GetString("protocol"),row.GetInt32("address"),
            row["speed_steps"] is DBNull ? null : row.GetInt32("speed_steps"),
            row["external_reference"] is DBNull ? null : row.GetString("external_reference")), ct,
            ("entity",locomotiveId),("system",digitalSystemId))).SingleOrDefault();

    /// <summary>
    /// The ON DUPLICATE KEY clause turns a repeat save into an update of the four value columns
    /// when a unique key on the table clashes. The id columns themselves are not rewritten.
    /// </summary>
    public Task SaveLocomotiveBindingAsync(LocomotiveDigitalBinding value, CancellationToken ct) => ContentSql.ExecuteAsync(factory, """
        INSERT INTO locomotive_digital_bindings (locomotive_id,digital_system_id,external_reference,protocol,address,speed_steps)
        VALUES (@entity,@system,@external,@protocol,@address,@steps)
        ON DUPLICATE KEY UPDATE external_reference=@external,protocol=@protocol,address=@address,speed_steps=@steps
        """, ct,
        ("entity",value.LocomotiveId),("system",value.DigitalSystemId),("external",value.ExternalReference),
        ("protocol",value.Protocol),("address",value.Address),("steps",value.SpeedSteps));

    public Task DeleteLocomotiveBindingAsync(Guid locomotiveId, Guid digitalSystemId, CancellationToken ct) =>
        ContentSql.ExecuteAsync(factory, "DELETE FROM locomotive_digital_bindings WHERE locomotive_id=@entity AND digital_system_id=@system", ct,
            ("entity",locomotiveId),("system",digitalSystemId));

    /// <summary>
    /// Reads the header row first and only queries the command rows when a header exists.
    /// </summary>
    public async Task<AccessoryDigitalBinding?> GetAccessoryBindingAsync(Guid accessoryId, Guid digitalSystemId, CancellationToken ct)
    {
        var reference = (await ContentSql.QueryAsync(factory, "SELECT external_reference,protocol FROM accessory_digital_bindings WHERE accessory_id=@entity AND digital_system_id=@system",
            row => new { External=row["external_reference"] is DBNull ? null : row.GetString("external_reference"), Protocol=row.GetString("protocol") },
            ct,("entity",accessoryId),("system",digitalSystemId))).SingleOrDefault();
        // No header row means no binding, and the second query is skipped.
        if (reference is null) return null;
        var rows = await ContentSql.QueryAsync(factory, """
            SELECT logical_state,sequence,address,closed,active FROM accessory_digital_binding_commands
            WHERE accessory_id=@entity AND digital_system_id=@system ORDER BY logical_state,sequence
            """,
            row => new { State=row.GetString("logical_state"), Address=row.GetInt32("address"), Closed=row.GetBoolean("closed"), Active=row.GetBoolean("active") },
            ct,("entity",accessoryId),("system",digitalSystemId));
        // A header with no command rows also yields null. GroupBy keeps first-seen order, so the
        // ORDER BY yields states sorted by name, with commands in sequence order. For example,
        // rows (closed,0), (closed,1), (thrown,0) give two mappings, with two commands and one
        // command.
        return rows.Count == 0 ? null : new AccessoryDigitalBinding(accessoryId,digitalSystemId,
            rows.GroupBy(row=>row.State).Select(group=>new AccessoryStateDigitalMapping(group.Key,group.Select(row=>new DigitalOutputCommand(row.Address,row.Closed,row.Active)).ToArray())).ToArray(),
            reference.External,reference.Protocol);
    }

    /// <summary>
    /// Upserts the header, clears the commands for this accessory and system, then reinserts them,
    /// all on the transaction passed in.
    /// </summary>
    public Task SaveAccessoryBindingAsync(AccessoryDigitalBinding value, CancellationToken ct) => ContentSql.TransactionAsync(factory, async (connection,transaction) =>
    {
        await ContentSql.CommandAsync(connection,transaction,"""
            INSERT INTO accessory_digital_bindings (accessory_id,digital_system_id,external_reference,protocol) VALUES (@entity,@system,@external,@protocol)
            ON DUPLICATE KEY UPDATE external_reference=@external,protocol=@protocol
            """, ct,("entity",value.AccessoryId),("system",value.DigitalSystemId),("external",value.ExternalReference),("protocol",value.Protocol));
        // Without this delete, a shorter command list would leave old higher-sequence rows behind,
        // and GetAccessoryBindingAsync would read them back.
        await ContentSql.CommandAsync(connection,transaction,"DELETE FROM accessory_digital_binding_commands WHERE accessory_id=@entity AND digital_system_id=@system", ct,
            ("entity",value.AccessoryId),("system",value.DigitalSystemId));
        foreach (var mapping in value.StateMappings)
        for (var index=0; index<mapping.OutputCommands.Count; index++)
        {
            var output=mapping.OutputCommands[index];
            // sequence is the command's position within its own state and restarts at 0 for each
            // state. This is what the ORDER BY on read relies on.
            await ContentSql.CommandAsync(connection,transaction,"""
                INSERT INTO accessory_digital_binding_commands (accessory_id,digital_system_id,logical_state,sequence,address,closed,active)
                VALUES (@entity,@system,@state,@sequence,@address,@closed,@active)
                """, ct,("entity",value.AccessoryId),("system",value.DigitalSystemId),("state",mapping.State),
                    ("sequence",index),("address",output.Address),("closed",output.Closed),("active",output.Active));
        }
    }, ct);

    /// <summary>
    /// This statement removes only the header row. Command rows are not deleted here, and
    /// GetAccessoryBindingAsync returns null once the header is gone.
    /// </summary>
    public Task DeleteAccessoryBindingAsync(Guid accessoryId, Guid digitalSystemId, CancellationToken ct) =>
        ContentSql.ExecuteAsync(factory, "DELETE FROM accessory_digital_bindings WHERE accessory_id=@entity AND digital_system_id=@system", ct,
            ("entity",accessoryId),("system",digitalSystemId));

    /// <summary>
    /// Inverse of the HasFlag writes in ReplaceSetupSystemsAsync: each true column ORs its flag
    /// onto None.
    /// </summary>
    private static DigitalSystemRole Roles(MySqlDataReader row)
    {
        var roles=DigitalSystemRole.None;
        if(row.GetBoolean("locomotive_control")) roles|=DigitalSystemRole.LocomotiveControl;
        if(row.GetBoolean("accessory_control")) roles|=DigitalSystemRole.AccessoryControl;
        if(row.GetBoolean("feedback")) roles|=DigitalSystemRole.Feedback;
        if(row.GetBoolean("track_power")) roles|=DigitalSystemRole.TrackPower;
        return roles;
    }
}
