using PelroVik.Application;
using PelroVik.Domain;
using MySqlConnector;

namespace PelroVik.Infrastructure.MariaDb;

/// <summary>Reads the import targets of a library and applies reviewed import decisions in one transaction.</summary>
public sealed class MariaDbRollingStockImportRepository(MariaDbConnectionFactory factory, TimeProvider clock) : IRollingStockImportRepository
{
    /// <summary>
    /// Functions for the whole library are loaded once and looked up per locomotive; a missing key
    /// gives an empty list. With a null system or definition id, the join conditions compare to
    /// NULL and never match, so binding and import reference come back null.
    /// </summary>
    public async Task<IReadOnlyList<RollingStockImportTarget>> ListTargetsAsync(Guid libraryId, Guid? digitalSystemId, Guid? transferDefinitionId, CancellationToken cancellationToken)
    {
        var functions = (await ContentSql.QueryAsync(factory,
            "SELECT * FROM locomotive_functions WHERE rolling_stock_library_id=@library ORDER BY sort_order,function_number,id",
            Function, cancellationToken, ("library", libraryId))).ToLookup(function => function.LocomotiveId);
        return await ContentSql.QueryAsync(factory, """
            SELECT l.*, d.manufacturer AS decoder_manufacturer, d.model AS decoder_model, d.protocol AS decoder_protocol,
                d.address AS decoder_address, d.speed_steps AS decoder_speed_steps, d.notes AS decoder_notes,
                b.protocol AS binding_protocol, b.address AS binding_address, b.speed_steps AS binding_speed_steps,
                b.external_reference AS binding_external_reference, r.external_reference AS import_external_reference
            FROM locomotives l
            LEFT JOIN locomotive_decoders d ON d.locomotive_id=l.id
            LEFT JOIN locomotive_digital_bindings b ON b.locomotive_id=l.id AND b.digital_system_id=@system
            LEFT JOIN rolling_stock_transfer_references r ON r.locomotive_id=l.id AND r.transfer_definition_id=@definition
            WHERE l.rolling_stock_library_id=@library ORDER BY l.sort_order,l.name,l.id
            """, r => new RollingStockImportTarget(
                new Locomotive(r.GetGuid("id"), libraryId, Data(r), ContentSql.Time(r, "created_at_utc"), ContentSql.Time(r, "updated_at_utc")),
                r.IsDBNull(r.GetOrdinal("decoder_protocol")) ? null! : new DecoderData(r.GetString("decoder_manufacturer"), r.GetString("decoder_model"),
                    RollingStockValues.Parse<DecoderProtocol>(r.GetString("decoder_protocol")), Number(r, "decoder_address"),
                    Number(r, "decoder_speed_steps"), r.GetString("decoder_notes")),
                r.IsDBNull(r.GetOrdinal("binding_protocol")) ? null! : new LocomotiveDigitalBinding(r.GetGuid("id"), digitalSystemId!.Value,
                    r.GetString("binding_protocol"), r.GetInt32("binding_address"), Number(r, "binding_speed_steps"), Text(r, "binding_external_reference")),
                functions[r.GetGuid("id")].ToArray(),
                Text(r, "import_external_reference")),
            cancellationToken, ("library", libraryId), ("system", digitalSystemId), ("definition", transferDefinitionId));
    }

    /// <summary>
    /// All decisions are applied in one transaction. Any exception rolls everything back and no
    /// result is returned.
    /// </summary>
    public async Task<RollingStockImportApplyResult> ApplyAsync(RollingStockImportJob job, CancellationToken cancellationToken)
    {
        int imported = 0, merged = 0, skipped = 0;
        var locomotives = new List<Guid>();
        var now = clock.GetUtcNow();
        await ContentSql.TransactionAsync(factory, async (c, t) =>
        {
            // The matcher leaves favourites out for ECoS rosters, so a merge keeps them there too.
            var includeFavorites = true;
            // An unknown system id aborts the whole import.
            if (job.DigitalSystemId is { } systemId)
                includeFavorites = (await ReadAsync(c, t, "SELECT system_type FROM digital_systems WHERE id=@id", r => r.GetString(0), cancellationToken, ("id", systemId)))
                    .SingleOrDefault() is { } type ? type != "ecos-tcp" : throw ContentException.Missing();
            foreach (var decision in job.Decisions)
            {
                // Every action other than "new" or "merge" counts as skipped and writes nothing.
                if (decision.Action is not ("new" or "merge")) { skipped++; continue; }
                var source = decision.Source;
                var details = source.Details ?? new RollingStockImportDetails();
                // Without Details, every top-level field counts as mapped. MapsDetail treats every
                // detail field as unmapped in that case.
                bool Maps(string field) => source.Details is null || source.Details.Maps(field);
                bool MapsDetail(string field) => source.Details?.Maps(field) == true;
                Guid id;
                if (decision.Action == "new")
                {
                    id = Guid.CreateVersion7();
                    // A new locomotive takes every field from the source, including Favorite,
                    // whatever includeFavorites says.
                    var data = new LocomotiveData(source.Name, details.ShortName, details.Manufacturer, details.Model, details.RailwayCompany,
                        details.RoadNumber, details.Description, details.LengthMm, source.Favorite, details.Active, details.SortOrder,
                        source.LocomotiveType, Scale: details.Scale);
                    await WriteLocomotiveAsync(c, t, id, job.RollingStockLibraryId, data, true, now, cancellationToken);
                    imported++;
                }
                else
                {
                    id = decision.TargetLocomotiveId ?? throw ContentException.Missing();
                    // The library condition keeps a merge inside the job's library. FOR UPDATE
                    // locks the row until commit.
                    var current = (await ReadAsync(c, t, "SELECT * FROM locomotives WHERE id=@id AND rolling_stock_library_id=@library FOR UPDATE",
                        Data, cancellationToken, ("id", id), ("library", job.RollingStockLibraryId))).SingleOrDefault() ?? throw ContentException.Missing();
                    var data = current with
                    {
                        Name = source.Name,
                        Favorite = includeFavorites && Maps("favorite") ? source.Favorite : current.Favorite,
                        LocomotiveType = Maps("locomotive-type") ? source.LocomotiveType : current.LocomotiveType,
                        ShortName = MapsDetail("short-name") ? details.ShortName : current.ShortName,
                        Manufacturer = MapsDetail("manufacturer") ? details.Manufacturer : current.Manufacturer,
                        Model = MapsDetail("model") ? details.Model : current.Model,
                        RailwayCompany = MapsDetail("railway-company") ? details.RailwayCompany : current.RailwayCompany,
                        RoadNumber = MapsDetail("road-number") ? details.RoadNumber : current.RoadNumber,
                        Description = MapsDetail("description") ? details.Description : current.Description,
                        LengthMm = MapsDetail("length-mm") ? details.LengthMm : current.LengthMm,
                        Scale = MapsDetail("scale") ? details.Scale : current.Scale,
                        Active = MapsDetail("active") ? details.Active : current.Active,
                        SortOrder = MapsDetail("sort-order") ? details.SortOrder : current.SortOrder
                    };
                    await WriteLocomotiveAsync(c, t, id, job.RollingStockLibraryId, data, false, now, cancellationToken);
                    merged++;
                }

                // With null Details all three fields count as mapped, so the decoder is always
                // written.
                if (Maps("decoder-protocol") || Maps("decoder-address") || Maps("speed-steps"))
                {
                    // With no decoder row, the default tuple has a null Protocol, which falls back
                    // to the Unknown key below. Address and speed steps stay null.
                    var decoder = (await ReadAsync(c, t, "SELECT protocol,address,speed_steps FROM locomotive_decoders WHERE locomotive_id=@id FOR UPDATE",
                        r => (Protocol: r.GetString(0), Address: Number(r, "address"), SpeedSteps: Number(r, "speed_steps")), cancellationToken, ("id", id))).SingleOrDefault();
                    // When the insert hits an existing key, only protocol, address, speed steps
                    // and timestamp change. Manufacturer, model and notes are kept, and the newly
                    // generated id is discarded.
                    await ContentSql.CommandAsync(c, t, """
                        INSERT INTO locomotive_decoders (id,locomotive_id,manufacturer,model,protocol,address,speed_steps,notes,created_at_utc,updated_at_utc)
                        VALUES (@decoder,@id,'','',@protocol,@address,@steps,'',@now,@now)
                        ON DUPLICATE KEY UPDATE protocol=@protocol,address=@address,speed_steps=@steps,updated_at_utc=@now
                        """, cancellationToken, ("decoder", Guid.CreateVersion7()), ("id", id), ("now", now),
                        ("protocol", Maps("decoder-protocol") ? RollingStockValues.Key(RollingStockValues.Parse<DecoderProtocol>(source.Protocol))
                            : decoder.Protocol ?? RollingStockValues.Key(DecoderProtocol.Unknown)),
                        ("address", Maps("decoder-address") ? source.Address : decoder.Address),
                        ("steps", Maps("speed-steps") ? source.SpeedSteps : decoder.SpeedSteps));
                }

                // ToDictionary throws if a locomotive holds the same function number twice.
                var functions = (await ReadAsync(c, t, "SELECT function_number,mode FROM locomotive_functions WHERE locomotive_id=@id",
                    r => (Number: r.GetInt32(0), Mode: r.GetString(1)), cancellationToken, ("id", id))).ToDictionary(f => f.Number, f => f.Mode);
                // Existing functions only get their mode updated, keeping name and icon. Functions
                // missing from the source are left in place.
                foreach (var function in source.Functions)
                {
                    var mode = RollingStockValues.Key(function.Mode);
                    if (!functions.TryGetValue(function.Number, out var currentMode))
                        await ContentSql.CommandAsync(c, t, """
                            INSERT INTO locomotive_functions (id,locomotive_id,rolling_stock_library_id,function_number,name,icon_type,icon_key,custom_icon_id,mode,sort_order,created_at_utc,updated_at_utc)
                            VALUES (@function,@id,@library,@number,@name,@type,@key,NULL,@mode,0,@now,@now)
                            """, cancellationToken, ("function", Guid.CreateVersion7()), ("id", id), ("library", job.RollingStockLibraryId),
                            ("number", function.Number), ("name", function.Name), ("type", RollingStockValues.Key(FunctionIconType.BuiltIn)),
                            ("key", function.IconKey), ("mode", mode), ("now", now));
                    else if (currentMode != mode)
                        await ContentSql.CommandAsync(c, t, "UPDATE locomotive_functions SET mode=@mode,updated_at_utc=@now WHERE locomotive_id=@id AND function_number=@number",
                            cancellationToken, ("mode", mode), ("now", now), ("id", id), ("number", function.Number));
                }

                // A binding is written only when the job names a digital system and the source has
                // an address.
                if (job.DigitalSystemId is { } system && source.Address is { } address)
                    await ContentSql.CommandAsync(c, t, """
                        INSERT INTO locomotive_digital_bindings (locomotive_id,digital_system_id,external_reference,protocol,address,speed_steps)
                        VALUES (@id,@system,@external,@protocol,@address,@steps)
                        ON DUPLICATE KEY UPDATE external_reference=@external,protocol=@protocol,address=@address,speed_steps=@steps
                        """, cancellationToken, ("id", id), ("system", system), ("external", source.ExternalReference),
                        ("protocol", source.Protocol), ("address", address), ("steps", source.SpeedSteps));
                if (job.TransferDefinitionId is { } definition)
                    await ContentSql.CommandAsync(c, t, """
                        INSERT INTO rolling_stock_transfer_references (transfer_definition_id,locomotive_id,external_reference)
                        VALUES (@definition,@id,@external) ON DUPLICATE KEY UPDATE external_reference=@external
                        """, cancellationToken, ("definition", definition), ("id", id), ("external", source.ExternalReference));
                // Ids are listed in decision order. Skipped decisions add nothing.
                locomotives.Add(id);
            }
        }, cancellationToken);
        // This timestamp is taken after commit, so it can differ from the one written to the rows.
        return new RollingStockImportApplyResult(job.Id, imported, merged, skipped, locomotives, clock.GetUtcNow());
    }

    /// <summary>
    /// An update leaves visual type, symbol and creation time unchanged, and the library condition
    /// keeps it inside one library.
    /// </summary>
    private static Task WriteLocomotiveAsync(MySqlConnection c, MySqlTransaction t, Guid id, Guid libraryId, LocomotiveData d, bool create,
        DateTimeOffset now, CancellationToken ct) => ContentSql.CommandAsync(c, t, create
            ? """
              INSERT INTO locomotives (id,rolling_stock_library_id,name,short_name,manufacturer,model,railway_company,road_number,
                  description,length_mm,scale,favorite,active,sort_order,locomotive_type,visual_type,symbol_key,symbol_color,created_at_utc,updated_at_utc)
              VALUES (@id,@library,@name,@short,@manufacturer,@model,@railway,@road,@description,@length,@scale,@favorite,@active,@order,@type,@visual,@symbol,@color,@now,@now)
              """
            : """
              UPDATE locomotives SET name=@name,short_name=@short,manufacturer=@manufacturer,model=@model,railway_company=@railway,road_number=@road,
                  description=@description,length_mm=@length,scale=@scale,favorite=@favorite,active=@active,sort_order=@order,locomotive_type=@type,updated_at_utc=@now
              WHERE id=@id AND rolling_stock_library_id=@library
              """, ct,
            ("id", id), ("library", libraryId), ("name", d.Name), ("short", d.ShortName), ("manufacturer", d.Manufacturer), ("model", d.Model),
            ("railway", d.RailwayCompany), ("road", d.RoadNumber), ("description", d.Description), ("length", d.LengthMm), ("scale", d.Scale),
            ("favorite", d.Favorite), ("active", d.Active), ("order", d.SortOrder), ("type", RollingStockValues.Key(d.LocomotiveType)),
            ("visual", RollingStockValues.Key(d.VisualType)), ("symbol", d.SymbolKey), ("color", d.SymbolColor), ("now", now));

    private static async Task<IReadOnlyList<T>> ReadAsync<T>(MySqlConnection c, MySqlTransaction t, string sql, Func<MySqlDataReader, T> map,
        CancellationToken ct, params (string Name, object Value)[] parameters)
    {
        await using var command = new MySqlCommand(sql, c, t);
        // Guids are bound in hyphenated text form.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value is Guid guid ? guid.ToString("D") : value);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var result = new List<T>();
        while (await reader.ReadAsync(ct)) result.Add(map(reader));
        return result;
    }

    /// <summary>
    /// Arguments are positional and must follow the LocomotiveData constructor order.
    /// </summary>
    private static LocomotiveData Data(MySqlDataReader r) => new(
        r.GetString("name"), r.GetString("short_name"), r.GetString("manufacturer"), r.GetString("model"), r.GetString("railway_company"),
        r.GetString("road_number"), r.GetString("description"), Number(r, "length_mm"), r.GetBoolean("favorite"), r.GetBoolean("active"),
        r.GetInt32("sort_order"), RollingStockValues.Parse<LocomotiveType>(r.GetString("locomotive_type")),
        RollingStockValues.Parse<LocomotiveVisualType>(r.GetString("visual_type")), r.GetString("symbol_key"), r.GetString("symbol_color"), r.GetString("scale"));

    private static LocomotiveFunction Function(MySqlDataReader r) => new(r.GetGuid("id"), r.GetGuid("locomotive_id"), r.GetGuid("rolling_stock_library_id"),
        new FunctionData(r.GetInt32("function_number"), r.GetString("name"), RollingStockValues.Parse<FunctionIconType>(r.GetString("icon_type")),
            Text(r, "icon_key")!, r.IsDBNull(r.GetOrdinal("custom_icon_id")) ? null : r.GetGuid("custom_icon_id"),
            RollingStockValues.Parse<FunctionMode>(r.GetString("mode")), r.GetInt32("sort_order")),
        ContentSql.Time(r, "created_at_utc"), ContentSql.Time(r, "updated_at_utc"));

    private static int? Number(MySqlDataReader r, string column) => r.IsDBNull(r.GetOrdinal(column)) ? null : r.GetInt32(column);
    private static string? Text(MySqlDataReader r, string column) => r.IsDBNull(r.GetOrdinal(column)) ? null : r.GetString(column);
}
