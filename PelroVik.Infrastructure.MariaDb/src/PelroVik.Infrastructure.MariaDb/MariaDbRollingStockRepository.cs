/*
 * Stores and loads locomotives and the data attached to them in MariaDB: decoders, functions,
 * collections, images, custom function icons and function templates, along with a queue of media
 * storage keys waiting for deletion. Reads go through ContentSql.QueryAsync with a per-row mapping
 * delegate. Every write goes through Transaction, which opens its own connection, runs one or more
 * Command calls on it and commits. Transaction also turns duplicate-key and foreign-key errors
 * into ContentException. Deleting or replacing images and icons adds their storage keys to
 * media_deletions in the same transaction. PendingMediaDeletesAsync and
 * AcknowledgeMediaDeleteAsync later drain that queue.
 */
using System.Data.Common;
using PelroVik.Application;
using PelroVik.Domain;
using MySqlConnector;

namespace PelroVik.Infrastructure.MariaDb;

public sealed class MariaDbRollingStockRepository : IRollingStockRepository
{
    /// <summary>
    /// Set only by the constructor. Transaction opens a new connection from it for each write, and
    /// each read passes it to ContentSql.QueryAsync.
    /// </summary>
    MariaDbConnectionFactory connectionFactory;
    /// <summary>
    /// Base locomotive query shared by GetAsync and ListAsync, which append their own WHERE clause.
    /// The LEFT JOINs keep locomotives that have no decoder or no primary image, and the joined
    /// columns come back NULL for them. Map reads those columns through the null-aware helpers. A
    /// locomotive yields a single row only while it has at most one decoder row and at most one
    /// image with is_primary set.
    /// </summary>
    const string Select = """
SELECT l.*, d.protocol AS decoder_protocol, d.address AS decoder_address, d.speed_steps AS decoder_speed_steps, i.id AS primary_image_id
FROM locomotives l LEFT JOIN locomotive_decoders d ON d.locomotive_id = l.id
LEFT JOIN locomotive_images i ON i.locomotive_id = l.id AND i.is_primary = true
""";

    /// <summary>
    /// The id is a locomotive id, because the decoder is looked up by locomotive_id. The result is
    /// null when no row exists. Address and speed steps may be NULL and are read through Number.
    /// </summary>
    public async Task<LocomotiveDecoder?> GetDecoderAsync(Guid id, CancellationToken ct)
        => (await ContentSql.QueryAsync(connectionFactory, "SELECT * FROM locomotive_decoders WHERE locomotive_id=@id", r => new LocomotiveDecoder(
            r.GetGuid("id"), r.GetGuid("locomotive_id"), new DecoderData(r.GetString("manufacturer"), r.GetString("model"),
                RollingStockValues.Parse<DecoderProtocol>(r.GetString("protocol")), Number(r, "address"), Number(r, "speed_steps"),
                r.GetString("notes")), Time(r, "created_at_utc"), Time(r, "updated_at_utc")), ct, ("id", id))).SingleOrDefault();

    /// <summary>
    /// Upsert: when the insert hits an existing key, only the listed columns are overwritten. The
    /// stored id, locomotive_id and created_at_utc stay as they are.
    /// </summary>
    public Task SaveDecoderAsync(LocomotiveDecoder value, CancellationToken ct) => Execute("""
INSERT INTO locomotive_decoders (id,locomotive_id,manufacturer,model,protocol,address,speed_steps,notes,created_at_utc,updated_at_utc)
VALUES (@id,@loco,@manufacturer,@model,@protocol,@address,@steps,@notes,@created,@updated)
ON DUPLICATE KEY UPDATE manufacturer=@manufacturer,model=@model,protocol=@protocol,address=@address,speed_steps=@steps,notes=@notes,updated_at_utc=@updated
""", ct,
        ("id", value.Id), ("loco", value.LocomotiveId), ("manufacturer", value.Data.Manufacturer), ("model", value.Data.Model),
        ("protocol", RollingStockValues.Key(value.Data.Protocol)), ("address", value.Data.Address), ("steps", value.Data.SpeedSteps),
        ("notes", value.Data.Notes), ("created", value.CreatedAtUtc), ("updated", value.UpdatedAtUtc));

    /// <summary>
    /// Deletes by locomotive id. A locomotive without a decoder is not an error, because Command
    /// ignores the affected row count.
    /// </summary>
    public Task DeleteDecoderAsync(Guid id, CancellationToken ct) => Execute("DELETE FROM locomotive_decoders WHERE locomotive_id=@id", ct, ("id", id));
    /// <summary>
    /// The id tie-breaker makes the order stable when sort order and function number are equal.
    /// icon_key and custom_icon_id are nullable columns.
    /// </summary>
    public Task<IReadOnlyList<LocomotiveFunction>> ListFunctionsAsync(Guid id, CancellationToken ct) => ContentSql.QueryAsync(connectionFactory,
        "SELECT * FROM locomotive_functions WHERE locomotive_id=@id ORDER BY sort_order,function_number,id", r => new LocomotiveFunction(
            r.GetGuid("id"), r.GetGuid("locomotive_id"), r.GetGuid("rolling_stock_library_id"),
            new FunctionData(r.GetInt32("function_number"), r.GetString("name"), RollingStockValues.Parse<FunctionIconType>(r.GetString("icon_type")),
                Optional(r, "icon_key"), Id(r, "custom_icon_id"), RollingStockValues.Parse<FunctionMode>(r.GetString("mode")), r.GetInt32("sort_order")),
            Time(r, "created_at_utc"), Time(r, "updated_at_utc")), ct, ("id", id));

    /// <summary>
    /// The UPDATE matches both id and locomotive_id, so it cannot edit a function that belongs to
    /// another locomotive; in that case it changes no rows and raises no error. On update,
    /// rolling_stock_library_id and created_at_utc keep their stored values.
    /// </summary>
    public Task SaveFunctionAsync(LocomotiveFunction value, bool create, CancellationToken ct) => Execute(create
        ? """
INSERT INTO locomotive_functions (id,locomotive_id,rolling_stock_library_id,function_number,name,icon_type,icon_key,custom_icon_id,mode,sort_order,created_at_utc,updated_at_utc)
VALUES (@id,@loco,@library,@number,@name,@type,@key,@icon,@mode,@order,@created,@updated)
"""
        : """
UPDATE locomotive_functions SET function_number=@number,name=@name,icon_type=@type,icon_key=@key,custom_icon_id=@icon,mode=@mode,sort_order=@order,updated_at_utc=@updated
WHERE id=@id AND locomotive_id=@loco
""", ct, ("id", value.Id), ("loco", value.LocomotiveId), ("library", value.RollingStockLibraryId),
        ("number", value.Data.FunctionNumber), ("name", value.Data.Name), ("type", RollingStockValues.Key(value.Data.IconType)), ("key", value.Data.IconKey),
        ("icon", value.Data.CustomIconId), ("mode", RollingStockValues.Key(value.Data.Mode)), ("order", value.Data.SortOrder),
        ("created", value.CreatedAtUtc), ("updated", value.UpdatedAtUtc));

    /// <summary>
    /// Scoped by locomotive, so a mismatched pair deletes nothing.
    /// </summary>
    public Task DeleteFunctionAsync(Guid locomotiveId, Guid id, CancellationToken ct) => Execute("DELETE FROM locomotive_functions WHERE id=@id AND locomotive_id=@loco", ct, ("id", id), ("loco", locomotiveId));

    /// <summary>
    /// The correlated subquery counts the members of each collection. A collection with no members
    /// gets 0, because COUNT over no rows is 0.
    /// </summary>
    public Task<IReadOnlyList<CollectionOverview>> ListCollectionsAsync(Guid libraryId, CancellationToken ct) => ContentSql.QueryAsync(connectionFactory, """
SELECT c.*, (SELECT COUNT(*) FROM locomotive_collection_members m WHERE m.collection_id=c.id) AS member_count
FROM locomotive_collections c WHERE c.rolling_stock_library_id=@library ORDER BY c.sort_order,c.name,c.id
""", r => new CollectionOverview(new LocomotiveCollection(r.GetGuid("id"), r.GetGuid("rolling_stock_library_id"),
        new CollectionData(r.GetString("name"), r.GetString("description"), r.GetInt32("sort_order")), Time(r, "created_at_utc"), Time(r, "updated_at_utc")), r.GetInt32("member_count")), ct, ("library", libraryId));

    /// <summary>
    /// Same create/update split as the function save. The UPDATE is scoped by library, and it
    /// leaves created_at_utc untouched.
    /// </summary>
    public Task SaveCollectionAsync(LocomotiveCollection value, bool create, CancellationToken ct) => Execute(create
        ? """
INSERT INTO locomotive_collections (id,rolling_stock_library_id,name,description,sort_order,created_at_utc,updated_at_utc)
VALUES (@id,@library,@name,@description,@order,@created,@updated)
"""
        : "UPDATE locomotive_collections SET name=@name,description=@description,sort_order=@order,updated_at_utc=@updated WHERE id=@id AND rolling_stock_library_id=@library", ct,
        ("id", value.Id), ("library", value.RollingStockLibraryId), ("name", value.Data.Name), ("description", value.Data.Description),
        ("order", value.Data.SortOrder), ("created", value.CreatedAtUtc), ("updated", value.UpdatedAtUtc));

    /// <summary>
    /// If the database refuses the delete with error 1451, Transaction raises
    /// ContentException.Referenced.
    /// </summary>
    public Task DeleteCollectionAsync(Guid libraryId, Guid id, CancellationToken ct) => Execute("DELETE FROM locomotive_collections WHERE id=@id AND rolling_stock_library_id=@library", ct, ("id", id), ("library", libraryId));
    /// <summary>
    /// Returns only collection ids, read by ordinal 0, in a fixed order.
    /// </summary>
    public Task<IReadOnlyList<Guid>> GetMembershipsAsync(Guid locomotiveId, CancellationToken ct) => ContentSql.QueryAsync(connectionFactory, "SELECT collection_id FROM locomotive_collection_members WHERE locomotive_id=@id ORDER BY collection_id", r => r.GetGuid(0), ct, ("id", locomotiveId));

    /// <summary>
    /// Replaces the whole membership set in one transaction: delete everything, then insert each
    /// id. An empty list clears all memberships. If any insert fails, for example with a duplicate
    /// pair (1062) or an unknown collection (1452), nothing is committed and the old memberships
    /// remain.
    /// </summary>
    public Task SetMembershipsAsync(Guid libraryId, Guid locomotiveId, IReadOnlyList<Guid> collectionIds, CancellationToken ct) => Transaction(async (c, t) =>
    {
        await Command(c, t, "DELETE FROM locomotive_collection_members WHERE locomotive_id=@id", ct, ("id", locomotiveId));
        foreach (var id in collectionIds)
        {
            await Command(c, t, "INSERT INTO locomotive_collection_members (collection_id,locomotive_id,rolling_stock_library_id) VALUES (@collection,@loco,@library)",
                ct, ("collection", id), ("loco", locomotiveId), ("library", libraryId));
        }
    }, ct);

    /// <summary>
    /// Returns null for SQL NULL. GetString alone is not used on nullable columns.
    /// </summary>
    static string? Optional(MySqlDataReader r, string key) => r.IsDBNull(r.GetOrdinal(key)) ? null : r.GetString(key);
    /// <summary>
    /// Nullable integer reader, used for columns such as decoder address, speed steps and length.
    /// </summary>
    static int? Number(MySqlDataReader r, string key) => r.IsDBNull(r.GetOrdinal(key)) ? null : r.GetInt32(key);
    /// <summary>
    /// Nullable Guid reader, used for custom icon ids and the joined primary image id.
    /// </summary>
    static Guid? Id(MySqlDataReader r, string key) => r.IsDBNull(r.GetOrdinal(key)) ? null : r.GetGuid(key);
    /// <summary>
    /// Delegates timestamp parsing to ContentSql, so reads here and elsewhere convert timestamps
    /// the same way.
    /// </summary>
    static DateTimeOffset Time(MySqlDataReader r, string key) => ContentSql.Time(r, key);

    public MariaDbRollingStockRepository(MariaDbConnectionFactory factory) => connectionFactory = factory;

    /// <summary>
    /// Maps one Select row. The decoder protocol is passed on as the raw stored string and is not
    /// parsed into DecoderProtocol. Note the argument order at the end: protocol, address, image
    /// id, then speed steps.
    /// </summary>
    static LocomotiveSummary Map(MySqlDataReader r) => new(new Locomotive(r.GetGuid("id"), r.GetGuid("rolling_stock_library_id"), new LocomotiveData(
        r.GetString("name"), r.GetString("short_name"), r.GetString("manufacturer"), r.GetString("model"), r.GetString("railway_company"),
        r.GetString("road_number"), r.GetString("description"), Number(r, "length_mm"), r.GetBoolean("favorite"), r.GetBoolean("active"),
        r.GetInt32("sort_order"), RollingStockValues.Parse<LocomotiveType>(r.GetString("locomotive_type")), RollingStockValues.Parse<LocomotiveVisualType>(r.GetString("visual_type")),
        r.GetString("symbol_key"), r.GetString("symbol_color"), r.GetString("scale")), Time(r, "created_at_utc"), Time(r, "updated_at_utc")),
        Optional(r, "decoder_protocol"), Number(r, "decoder_address"), Id(r, "primary_image_id"), Number(r, "decoder_speed_steps"));

    /// <summary>
    /// Returns null when no locomotive matches.
    /// </summary>
    public async Task<LocomotiveSummary?> GetAsync(Guid id, CancellationToken ct) => (await ContentSql.QueryAsync(
        connectionFactory, Select + " WHERE l.id = @id", Map, ct, ("id", id))).SingleOrDefault();

    /// <summary>
    /// Runs three separate queries outside a transaction: the requested page, the count matching
    /// the same filters, and library-wide totals. Example: Page 3 with PageSize 20 gives OFFSET 40,
    /// so rows 41 to 60 are returned. Page 1 gives OFFSET 0.
    /// </summary>
    public async Task<LocomotivePage> ListAsync(Guid libraryId, LocomotiveQuery query, CancellationToken ct)
    {
        // One parameter array is shared by the page query and the count query, so both apply
        // identical filters. The object casts give the implicitly typed array a common tuple
        // element type. A null Favorite, Active, LocomotiveType or CollectionId makes its "IS
        // NULL" test true, which disables that filter. A null Search becomes "", which the query
        // also treats as no filter.
        var parameters = new[]
        {
            ("library", (object)libraryId), ("favorite", query.Favorite), ("active", query.Active),
            ("type", (object?)(query.LocomotiveType is null ? null : RollingStockValues.Key(query.LocomotiveType.Value))),
            ("search", query.Search ?? ""), ("collection", query.CollectionId as object),
            ("limit", query.PageSize), ("offset", (query.Page - 1) * query.PageSize)
        };
        // LOCATE looks for the search text as a substring of the listed fields joined with single
        // spaces. CONCAT_WS skips NULL fields. Because of the joining, "o B" matches a name ending
        // in "o" followed by a short name starting with "B".
        var items = await ContentSql.QueryAsync(connectionFactory, Select + """
 WHERE l.rolling_stock_library_id = @library
 AND (@favorite IS NULL OR l.favorite = @favorite)
 AND (@active IS NULL OR l.active = @active)
 AND (@type IS NULL OR l.locomotive_type = @type)
 AND (@search = '' OR LOCATE(@search, CONCAT_WS(' ', l.name, l.short_name, l.manufacturer, l.model, l.railway_company, l.road_number)) > 0)
 AND (@collection IS NULL OR EXISTS (SELECT 1 FROM locomotive_collection_members m WHERE m.locomotive_id = l.id AND m.collection_id = @collection))
 ORDER BY l.sort_order, l.name, l.id LIMIT @limit OFFSET @offset
""", Map, ct, parameters);

        // Repeats the page query's WHERE clause without LIMIT. The two must stay identical, or the
        // total will not match the pages. The count does not use the decoder and image joins.
        var total = (await ContentSql.QueryAsync(connectionFactory, "SELECT COUNT(*) FROM locomotives l WHERE l.rolling_stock_library_id = @library\n AND (@favorite IS NULL OR l.favorite = @favorite)\n AND (@active IS NULL OR l.active = @active)\n AND (@type IS NULL OR l.locomotive_type = @type)\n AND (@search = '' OR LOCATE(@search, CONCAT_WS(' ', l.name, l.short_name, l.manufacturer, l.model, l.railway_company, l.road_number)) > 0)\n AND (@collection IS NULL OR EXISTS (SELECT 1 FROM locomotive_collection_members m WHERE m.locomotive_id = l.id AND m.collection_id = @collection))",
            r => r.GetInt32(0), ct, parameters)).Single();
        // Unfiltered counts for the whole library. COALESCE turns the NULL that SUM returns for an
        // empty library into 0.
        var markers = (await ContentSql.QueryAsync(
            connectionFactory, "SELECT COUNT(*), COALESCE(SUM(favorite),0) FROM locomotives WHERE rolling_stock_library_id=@library",
            r => new { Total = r.GetInt32(0), Favorites = r.GetInt32(1) }, ct, ("library", libraryId))).Single();
        return new LocomotivePage(items, total, markers.Total, markers.Favorites, query.Page, query.PageSize);
    }

    /// <summary>
    /// The UPDATE matches on id alone and never changes rolling_stock_library_id or created_at_utc.
    /// An id that does not exist updates nothing and raises no error.
    /// </summary>
    public Task SaveAsync(Locomotive value, bool create, CancellationToken ct)
    {
        var d = value.Data;
        var sql = create
            ? """
INSERT INTO locomotives (id, rolling_stock_library_id, name, short_name, manufacturer, model, railway_company, road_number,
    description, length_mm, scale, favorite, active, sort_order, locomotive_type, visual_type, symbol_key, symbol_color, created_at_utc, updated_at_utc)
VALUES (@id,@library,@name,@short,@manufacturer,@model,@railway,@road,@description,@length,@scale,@favorite,@active,@order,@type,@visual,@symbol,@color,@created,@updated)
"""
            : """
UPDATE locomotives SET name=@name, short_name=@short, manufacturer=@manufacturer, model=@model, railway_company=@railway,
    road_number=@road, description=@description, length_mm=@length, scale=@scale, favorite=@favorite, active=@active, sort_order=@order,
    locomotive_type=@type, visual_type=@visual, symbol_key=@symbol, symbol_color=@color, updated_at_utc=@updated WHERE id=@id
""";

        // Enum values are converted to their stored keys with RollingStockValues.Key before
        // binding. Command converts Guid and timestamp parameters.
        return Execute(sql, ct,
            ("id", value.Id), ("library", value.RollingStockLibraryId), ("name", d.Name), ("short", d.ShortName),
            ("manufacturer", d.Manufacturer), ("model", d.Model), ("railway", d.RailwayCompany), ("road", d.RoadNumber),
            ("description", d.Description), ("length", d.LengthMm), ("scale", d.Scale), ("favorite", d.Favorite),
            ("active", d.Active), ("order", d.SortOrder), ("type", RollingStockValues.Key(d.LocomotiveType)), ("visual", RollingStockValues.Key(d.VisualType)),
            ("symbol", d.SymbolKey), ("color", d.SymbolColor), ("created", value.CreatedAtUtc), ("updated", value.UpdatedAtUtc));
    }

    public Task DeleteAsync(Guid id, CancellationToken ct) => Transaction(async (c, t) =>
    {
        // Image storage keys are queued for deletion before the locomotive row is removed.
        await Command(c, t, "INSERT IGNORE INTO media_deletions SELECT storage_key FROM locomotive_images WHERE locomotive_id=@id",
            ct, ("id", id));

        // If this delete fails, the whole transaction rolls back, including the queued storage
        // keys. A 1451 refusal becomes ContentException.Referenced.
        await Command(c, t, "DELETE FROM locomotives WHERE id=@id", ct, ("id", id));
    }, ct);

    /// <summary>
    /// Wraps a single statement in its own transaction, so single-statement writes get the same
    /// error mapping as multi-step ones.
    /// </summary>
    Task Execute(string sql, CancellationToken ct, params (string Name, object? Value)[] parameters)
        => Transaction((c, t) => Command(c, t, sql, ct, parameters), ct);

    /// <summary>
    /// Converts each parameter before binding. A Guid becomes its 36-character hyphenated "D"
    /// string, a DateTimeOffset becomes its UTC DateTime with the offset dropped, and null becomes
    /// DBNull.Value. Nullable values arrive boxed: a null int? matches the null case, and a
    /// non-null Guid? matches the Guid case.
    /// </summary>
    static async Task Command(MySqlConnection connection, MySqlTransaction transaction, string sql,
        CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        // Binding the command to the open transaction makes it run inside that transaction rather
        // than on its own.
        await using var command = new MySqlCommand(sql, connection, transaction);

        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value switch
        {
            Guid id => id.ToString("D"), DateTimeOffset time => time.UtcDateTime, null => DBNull.Value, _ => value
        });
        }

        // The affected row count is discarded, so updates and deletes that match nothing complete
        // silently.
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The connection and transaction are disposed when the method exits. If the action or the
    /// commit throws, the transaction is disposed uncommitted and its work rolls back. Only the
    /// three MySQL error numbers below are translated; every other exception propagates unchanged.
    /// Because CommitAsync is inside the try, errors raised at commit are mapped too.
    /// </summary>
    async Task Transaction(Func<MySqlConnection, MySqlTransaction, Task> action, CancellationToken ct)
    {
        await using var connection = await connectionFactory.OpenAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);

        try
        {
            await action(connection, transaction);
            await transaction.CommitAsync(ct);
        }
        catch (MySqlException ex) when (ex.Number == 1062)
        {
            // 1062 is MySQL's duplicate-entry error. It becomes a 409 ContentException with code
            // duplicate_resource.
            throw new ContentException(409, "duplicate_resource", "This number or resource already exists.");
        }
        catch (MySqlException ex) when (ex.Number == 1451)
        {
            // 1451 is raised when a row cannot be deleted or updated because another row
            // references it.
            throw ContentException.Referenced();
        }
        catch (MySqlException ex) when (ex.Number == 1452)
        {
            // 1452 is raised when a row references a parent row that does not exist.
            throw ContentException.Missing();
        }
    }

    /// <summary>
    /// Reads the media columns shared by locomotive_images and custom_function_icons.
    /// </summary>
    static MediaData Media(MySqlDataReader r) => new(r.GetString("storage_key"), r.GetString("original_file_name"), r.GetString("content_type"),
        r.GetInt64("file_size"), r.GetInt32("width"), r.GetInt32("height"));
    /// <summary>
    /// An external reference exists only when external_database_id is non-null. Its other three
    /// columns are then read without null checks, so they are expected to be filled whenever the id
    /// is.
    /// </summary>
    static LocomotiveImage Image(MySqlDataReader r) => new(r.GetGuid("id"), r.GetGuid("locomotive_id"), Media(r),
        r.GetBoolean("is_primary"), r.GetInt32("sort_order"), Time(r, "created_at_utc"),
        r.IsDBNull(r.GetOrdinal("external_database_id")) ? null : new ExternalImageReference(r.GetString("external_database_id"),
            r.GetString("external_image_sha256"), Time(r, "external_updated_at_utc"), r.GetString("external_image_key")));
    static CustomFunctionIcon Icon(MySqlDataReader r) => new(r.GetGuid("id"), r.GetGuid("rolling_stock_library_id"), Media(r), Time(r, "created_at_utc"));

    /// <summary>
    /// Ordered by sort_order, with id as the tie-breaker.
    /// </summary>
    public Task<IReadOnlyList<LocomotiveImage>> ListImagesAsync(Guid locomotiveId, CancellationToken ct) => ContentSql.QueryAsync(
        connectionFactory, "SELECT * FROM locomotive_images WHERE locomotive_id=@id ORDER BY sort_order,id", Image, ct, ("id", locomotiveId));

    public async Task<LocomotiveImage?> GetImageAsync(Guid id, CancellationToken ct) => (await ContentSql.QueryAsync(
        connectionFactory, "SELECT * FROM locomotive_images WHERE id=@id", Image, ct, ("id", id))).SingleOrDefault();

    /// <summary>
    /// Without an ExternalReference, the external columns are bound as NULL, except
    /// external_image_key, which falls back to "main". Image ignores that key on read, because
    /// external_database_id is NULL.
    /// </summary>
    public Task AddImageAsync(LocomotiveImage value, CancellationToken ct) => Execute("""
INSERT INTO locomotive_images (id,locomotive_id,storage_key,original_file_name,content_type,file_size,width,height,is_primary,sort_order,created_at_utc,
    external_database_id,external_image_sha256,external_updated_at_utc,external_image_key)
VALUES (@id,@loco,@key,@name,@type,@size,@width,@height,@primary,@order,@created,@externalId,@sha,@externalUpdated,@imageKey)
""", ct, ("id", value.Id), ("loco", value.LocomotiveId), ("key", value.Data.StorageKey),
        ("name", value.Data.OriginalFileName), ("type", value.Data.ContentType), ("size", value.Data.FileSize), ("width", value.Data.Width),
        ("height", value.Data.Height), ("primary", value.IsPrimary), ("order", value.SortOrder), ("created", value.CreatedAtUtc),
        ("externalId", value.ExternalReference?.DatabaseId), ("sha", value.ExternalReference?.ImageSha256),
        ("externalUpdated", value.ExternalReference?.UpdatedAtUtc), ("imageKey", value.ExternalReference?.ImageKey ?? "main"));

    /// <summary>
    /// Replaces the stored media and external reference of an existing image. is_primary,
    /// sort_order and created_at_utc are not changed. The UPDATE is scoped by locomotive as well as
    /// image id.
    /// </summary>
    public Task ReplaceImageAsync(LocomotiveImage value, string previousStorageKey, CancellationToken ct) => Transaction(async (c, t) =>
    {
        await Command(c, t, """
UPDATE locomotive_images SET storage_key=@key,original_file_name=@name,content_type=@type,file_size=@size,width=@width,height=@height,
    external_database_id=@externalId,external_image_sha256=@sha,external_updated_at_utc=@externalUpdated,external_image_key=@imageKey
WHERE id=@id AND locomotive_id=@loco
""", ct, ("id", value.Id), ("loco", value.LocomotiveId), ("key", value.Data.StorageKey),
        ("name", value.Data.OriginalFileName), ("type", value.Data.ContentType), ("size", value.Data.FileSize), ("width", value.Data.Width),
        ("height", value.Data.Height), ("externalId", value.ExternalReference?.DatabaseId), ("sha", value.ExternalReference?.ImageSha256),
        ("externalUpdated", value.ExternalReference?.UpdatedAtUtc), ("imageKey", value.ExternalReference?.ImageKey ?? "main"));

        // The old key is queued only when the key has changed. Queuing an unchanged key would mark
        // the file the row still points at for deletion. INSERT IGNORE skips a key that is already
        // queued.
        if (previousStorageKey != value.Data.StorageKey)
        {
            await Command(c, t, "INSERT IGNORE INTO media_deletions (storage_key) VALUES (@key)", ct, ("key", previousStorageKey));
        }
    }, ct);

    /// <summary>
    /// Clears every primary flag of the locomotive, then sets one. Both steps share a transaction,
    /// so a failure between them keeps the old primary. If imageId does not belong to the
    /// locomotive, the second update matches nothing and the locomotive is left with no primary
    /// image.
    /// </summary>
    public Task SetPrimaryAsync(Guid locomotiveId, Guid imageId, CancellationToken ct) => Transaction(async (c, t) =>
    {
        await Command(c, t, "UPDATE locomotive_images SET is_primary=false WHERE locomotive_id=@id", ct, ("id", locomotiveId));
        await Command(c, t, "UPDATE locomotive_images SET is_primary=true WHERE locomotive_id=@loco AND id=@id", ct, ("loco", locomotiveId), ("id", imageId));
    }, ct);

    public Task DeleteImageAsync(Guid locomotiveId, Guid imageId, CancellationToken ct) => Transaction(async (c, t) =>
    {
        // The storage key is queued before the row is deleted, because the SELECT needs the row to
        // exist.
        await Command(c, t, "INSERT IGNORE INTO media_deletions SELECT storage_key FROM locomotive_images WHERE locomotive_id=@loco AND id=@id", ct, ("loco", locomotiveId), ("id", imageId));
        await Command(c, t, "DELETE FROM locomotive_images WHERE locomotive_id=@loco AND id=@id", ct, ("loco", locomotiveId), ("id", imageId));
        // Promotes a new primary only when the locomotive has none left. The inner query is
        // wrapped in a derived table because MariaDB does not allow a subquery on the table being
        // updated. Example: images A (sort 0, primary), B (sort 1) and C (sort 1); deleting A
        // promotes whichever of B and C has the smaller id. Deleting a non-primary image changes
        // nothing, and deleting the last image updates no rows.
        await Command(c, t, """
UPDATE locomotive_images SET is_primary=true
WHERE locomotive_id=@loco AND NOT EXISTS
    (SELECT 1 FROM (SELECT locomotive_id FROM locomotive_images WHERE is_primary=true) current_primary WHERE current_primary.locomotive_id=@loco)
ORDER BY sort_order,id LIMIT 1
""", ct, ("loco", locomotiveId));
    }, ct);

    /// <summary>
    /// Ordered by creation time, with id as the tie-breaker.
    /// </summary>
    public Task<IReadOnlyList<CustomFunctionIcon>> ListIconsAsync(Guid libraryId, CancellationToken ct) => ContentSql.QueryAsync(
        connectionFactory, "SELECT * FROM custom_function_icons WHERE rolling_stock_library_id=@id ORDER BY created_at_utc,id", Icon, ct, ("id", libraryId));

    public async Task<CustomFunctionIcon?> GetIconAsync(Guid id, CancellationToken ct) => (await ContentSql.QueryAsync(
        connectionFactory, "SELECT * FROM custom_function_icons WHERE id=@id", Icon, ct, ("id", id))).SingleOrDefault();

    public Task AddIconAsync(CustomFunctionIcon value, CancellationToken ct) => Execute("""
INSERT INTO custom_function_icons (id,rolling_stock_library_id,storage_key,original_file_name,content_type,file_size,width,height,created_at_utc)
VALUES (@id,@library,@key,@name,@type,@size,@width,@height,@created)
""", ct, ("id", value.Id), ("library", value.RollingStockLibraryId), ("key", value.Data.StorageKey), ("name", value.Data.OriginalFileName),
        ("type", value.Data.ContentType), ("size", value.Data.FileSize), ("width", value.Data.Width), ("height", value.Data.Height),
        ("created", value.CreatedAtUtc));

    /// <summary>
    /// The storage key is queued before the delete in the same transaction. If the database refuses
    /// the delete, for example with 1451, the queued key is rolled back as well.
    /// </summary>
    public Task DeleteIconAsync(Guid libraryId, Guid id, CancellationToken ct) => Transaction(async (c, t) =>
    {
        await Command(c, t, "INSERT IGNORE INTO media_deletions SELECT storage_key FROM custom_function_icons WHERE rolling_stock_library_id=@library AND id=@id", ct, ("library", libraryId), ("id", id));
        await Command(c, t, "DELETE FROM custom_function_icons WHERE rolling_stock_library_id=@library AND id=@id", ct, ("library", libraryId), ("id", id));
    }, ct);

    /// <summary>
    /// Returns at most 100 keys per call. A key stays in the queue, and reappears in later batches,
    /// until AcknowledgeMediaDeleteAsync removes it.
    /// </summary>
    public Task<IReadOnlyList<string>> PendingMediaDeletesAsync(CancellationToken ct) => ContentSql.QueryAsync(connectionFactory, "SELECT storage_key FROM media_deletions ORDER BY storage_key LIMIT 100", r => r.GetString(0), ct);
    /// <summary>
    /// Acknowledging a key that is not queued does nothing.
    /// </summary>
    public Task AcknowledgeMediaDeleteAsync(string storageKey, CancellationToken ct) => Execute("DELETE FROM media_deletions WHERE storage_key=@key", ct, ("key", storageKey));

    /// <summary>
    /// The LEFT JOIN returns one row per template function, or a single row with NULL function
    /// columns for a template that has none. Each row builds the template with empty Functions plus
    /// an optional function. Rows are then grouped by template id, and the first row's template
    /// gets the non-null functions in SQL order. Example: template T with F0 and F1 gives two rows
    /// and one template with two functions. Template U with no functions gives one row and an empty
    /// array.
    /// </summary>
    public async Task<IReadOnlyList<FunctionTemplate>> ListTemplatesAsync(CancellationToken ct) => (
        await ContentSql.QueryAsync(connectionFactory, """
SELECT t.*, f.function_number, f.name AS function_name, f.name_en AS function_name_en, f.icon_key, f.mode, f.sort_order
FROM function_templates t LEFT JOIN function_template_functions f ON f.template_id=t.id
ORDER BY t.manufacturer,t.name,t.id,f.sort_order,f.function_number
""", r => new
        {
            Template = new FunctionTemplate(r.GetGuid("id"), r.GetGuid("revision"), new FunctionTemplateData(r.GetString("name"), r.GetString("name_en"),
                r.GetString("manufacturer"), r.GetString("description"), r.GetString("description_en"), r.GetString("source_url"),
                Array.Empty<TemplateFunctionData>()), Time(r, "created_at_utc"), Time(r, "updated_at_utc")),
            Function = Number(r, "function_number") is var n and not null
                ? new TemplateFunctionData(n.Value, r.GetString("function_name"), r.GetString("function_name_en"), r.GetString("icon_key"),
                    RollingStockValues.Parse<FunctionMode>(r.GetString("mode")), r.GetInt32("sort_order"))
                : null
        }, ct)).GroupBy(r => r.Template.Id).Select(g => g.First().Template with
        {
            Data = g.First().Template.Data with
            {
                Functions = g.Where(r => r.Function is not null).Select(r => r.Function!).ToArray()
            }
        }).ToArray();

    /// <summary>
    /// Writes the template header and then replaces all of its function rows, in one transaction. A
    /// failed function insert leaves the previous header and functions in place. On update,
    /// created_at_utc is left unchanged and revision is taken from the value as given.
    /// </summary>
    public Task SaveTemplateAsync(FunctionTemplate value, bool create, CancellationToken ct) => Transaction(async (c, t) =>
    {
        var d = value.Data;
        await Command(c, t, create
            ? """
INSERT INTO function_templates (id,revision,name,name_en,manufacturer,description,description_en,source_url,created_at_utc,updated_at_utc)
VALUES (@id,@revision,@name,@en,@manufacturer,@description,@descriptionEn,@source,@created,@updated)
"""
            : """
UPDATE function_templates SET revision=@revision,name=@name,name_en=@en,manufacturer=@manufacturer,
    description=@description,description_en=@descriptionEn,source_url=@source,updated_at_utc=@updated WHERE id=@id
""", ct,
            ("id", value.Id), ("revision", value.Revision), ("name", d.Name), ("en", d.NameEn), ("manufacturer", d.Manufacturer),
            ("description", d.Description), ("descriptionEn", d.DescriptionEn), ("source", d.SourceUrl), ("created", value.CreatedAtUtc), ("updated", value.UpdatedAtUtc));

        // Removes all existing function rows before inserting the current list. An empty list
        // leaves the template with no functions.
        await Command(c, t, "DELETE FROM function_template_functions WHERE template_id=@id", ct, ("id", value.Id));
        foreach (var function in d.Functions)
        {
            await Command(c, t, """
INSERT INTO function_template_functions (template_id,function_number,name,name_en,icon_key,mode,sort_order)
VALUES (@id,@number,@name,@en,@icon,@mode,@order)
""", ct, ("id", value.Id), ("number", function.FunctionNumber),
        ("name", function.Name), ("en", function.NameEn), ("icon", function.IconKey), ("mode", RollingStockValues.Key(function.Mode)), ("order", function.SortOrder));
        }
    }, ct);

    /// <summary>
    /// Deletes only the header row. What happens to its function rows depends on the schema, and a
    /// 1451 refusal becomes ContentException.Referenced.
    /// </summary>
    public Task DeleteTemplateAsync(Guid id, CancellationToken ct) => Execute("DELETE FROM function_templates WHERE id=@id", ct, ("id", id));

    public Task ReplaceFunctionsAsync(Guid locomotiveId, IReadOnlyList<LocomotiveFunction> functions, CancellationToken ct) => Transaction(async (c, t) =>
    {
        await Command(c, t, "DELETE FROM locomotive_functions WHERE locomotive_id=@id", ct, ("id", locomotiveId));
        foreach (var value in functions)
        {
            await Command(c, t, """
INSERT INTO locomotive_functions (id,locomotive_id,rolling_stock_library_id,function_number,name,icon_type,icon_key,custom_icon_id,mode,sort_order,created_at_utc,updated_at_utc)
VALUES (@id,@loco,@library,@number,@name,@type,@key,@custom,@mode,@order,@now,@now)
""", ct,
                ("id", value.Id), ("loco", locomotiveId), ("library", value.RollingStockLibraryId), ("number", value.Data.FunctionNumber),
                ("name", value.Data.Name), ("type", RollingStockValues.Key(value.Data.IconType)), ("key", value.Data.IconKey), ("custom", value.Data.CustomIconId),
                ("mode", RollingStockValues.Key(value.Data.Mode)), ("order", value.Data.SortOrder), ("now", value.CreatedAtUtc));
        }
    }, ct);
}
