/*
 * Imports and exports rolling-stock data as tabular files, using stored transfer definitions that
 * map file columns to locomotive fields. A client first calls InspectAsync, which parses the bytes
 * and keeps the result in a lock-guarded in-memory dictionary for fifteen minutes. It returns
 * per-column samples and suggested fields. PreviewAsync then fetches that upload by id, resolves
 * each mapping to a column and turns every row into an import source; the batch reaches the import
 * service only when no row failed. ApplyAsync forwards the confirmed import. ExportAsync writes a
 * library's targets in the same text formats that the row parser accepts back.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Domain;

namespace PelroVik.Server.Services;

public sealed partial class RollingStockFileTransferService
{
    /// <summary>
    /// Upper bound for uploaded file bytes: 10 × 1024 × 1024 = 10,485,760. Larger files are
    /// rejected with status 413 before the reader runs.
    /// </summary>
    public const int MaximumFileBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Time an inspected upload stays usable for PreviewAsync. After it passes, the client has to
    /// upload and inspect the file again.
    /// </summary>
    private static readonly TimeSpan UploadLifetime = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Maps a field key to the header spellings that suggest it, in English and German. Entries are
    /// written in Normalize form (lowercase, umlauts folded, no punctuation), because Suggest
    /// compares normalized headers with ordinal equality.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> Aliases = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["external-reference"] = ["externalreference", "externalid", "externeid", "id"],
        ["name"] = ["name", "lokname", "locomotivename", "locomotivename"],
        ["short-name"] = ["shortname", "kurzname"],
        ["manufacturer"] = ["manufacturer", "hersteller"],
        ["model"] = ["model", "modell"],
        ["railway-company"] = ["railwaycompany", "bahngesellschaft", "bahnverwaltung"],
        ["road-number"] = ["roadnumber", "betriebsnummer", "loknummer"],
        ["description"] = ["description", "beschreibung", "notizen"],
        ["length-mm"] = ["lengthmm", "langemm", "laengemm", "lange", "laenge"],
        ["scale"] = ["scale", "massstab"],
        ["favorite"] = ["favorite", "favourite", "favorit"],
        ["active"] = ["active", "aktiv"],
        ["sort-order"] = ["sortorder", "sortierung", "reihenfolge"],
        ["locomotive-type"] = ["locomotivetype", "loktyp", "type", "typ"],
        ["decoder-protocol"] = ["decoderprotocol", "decoderprotokoll", "protocol", "protokoll"],
        ["decoder-address"] = ["decoderaddress", "decoderadresse", "address", "adresse"],
        ["speed-steps"] = ["speedsteps", "fahrstufen"],
    };
    /// <summary>
    /// Guards every read and write of the uploads dictionary, since concurrent requests share this
    /// instance.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Parsed uploads keyed by the id returned from InspectAsync. They live only in memory, and
    /// expired entries are pruned whenever an upload is stored or fetched.
    /// </summary>
    private readonly Dictionary<Guid, StoredUpload> uploads = [];
    private readonly IRollingStockTransferDefinitionRepository definitions;
    private readonly IRollingStockLibraryRepository libraries;
    private readonly IRollingStockImportRepository imports;
    private readonly RollingStockImportService importService;
    private readonly RollingStockFileReader reader;
    private readonly TimeProvider clock;
    public RollingStockFileTransferService(IRollingStockTransferDefinitionRepository definitions, IRollingStockLibraryRepository libraries, IRollingStockImportRepository imports, RollingStockImportService importService, RollingStockFileReader reader, TimeProvider clock) { this.definitions = definitions; this.libraries = libraries; this.imports = imports; this.importService = importService; this.reader = reader; this.clock = clock; }
    /// <summary>
    /// Checks only that the library exists; the repository listing takes no library id, so the same
    /// definitions come back for every library.
    /// </summary>
    public async Task<IReadOnlyList<RollingStockTransferDefinitionDto>> ListDefinitionsAsync(Guid libraryId, CancellationToken cancellationToken)
    {
        await RequireLibraryAsync(libraryId, cancellationToken);
        var items = await definitions.ListAsync(cancellationToken);
        return [.. items.Select(ToDto)];
    }
    public async Task<RollingStockTransferDefinitionDto> SaveDefinitionAsync(Guid libraryId, Guid? id, RollingStockTransferDefinitionRequest request, CancellationToken cancellationToken)
    {
        await RequireLibraryAsync(libraryId, cancellationToken);
        // With no id a new definition is created. An id that is not found fails as missing, so a
        // client cannot create a definition under an id of its choosing.
        var existing = id is null ? null : await definitions.GetAsync(id.Value, cancellationToken) ?? throw ContentException.Missing();
        if (existing?.IsBuiltIn is true) throw new ContentException(409, "built_in_definition", "Built-in definitions cannot be changed.");
        var now = clock.GetUtcNow();
        // The creation time of an existing definition is kept and the update time is reset.
        // IsBuiltIn is forced to false, so built-in definitions cannot be produced through this
        // call. Validate runs before anything is stored.
        var value = new RollingStockTransferDefinition(id ?? Guid.CreateVersion7(), request.Name, request.Format, request.Delimiter, request.HasHeader, request.SheetName, [.. request.Mappings.Select(mapping => new RollingStockTransferMapping(mapping.SourceIndex, mapping.SourceColumn, mapping.Field))], false, existing?.CreatedAtUtc ?? now, now).Validate();
        // The second argument is true exactly when no stored definition was loaded, which tells
        // the repository whether to insert or update.
        await definitions.SaveAsync(value, existing is null, cancellationToken);
        return ToDto(value);
    }
    public async Task DeleteDefinitionAsync(Guid libraryId, Guid id, CancellationToken cancellationToken)
    {
        await RequireLibraryAsync(libraryId, cancellationToken);
        var existing = await definitions.GetAsync(id, cancellationToken) ?? throw ContentException.Missing();
        if (existing.IsBuiltIn) throw new ContentException(409, "built_in_definition", "Built-in definitions cannot be deleted.");
        await definitions.DeleteAsync(id, cancellationToken);
    }
    public async Task<RollingStockFileInspectionDto> InspectAsync(Guid libraryId, string fileName, byte[] bytes, CancellationToken cancellationToken)
    {
        await RequireLibraryAsync(libraryId, cancellationToken);
        if (bytes.Length == 0) throw new ContentException(400, "file_import_empty", "The uploaded file is empty.");
        // Size limits are checked before parsing, so oversized files never reach the reader.
        if (bytes.Length > MaximumFileBytes) throw new ContentException(413, "file_import_too_large", "The uploaded file is too large.");
        RollingStockFileData data;
        // Reader failures of the listed parse and I/O kinds become a 400 error. ContentExceptions
        // keep their own status, and any other exception type propagates unchanged.
        try { data = reader.Read(bytes, fileName); }
        catch (ContentException) { throw; }
        catch (Exception exception) when (exception is InvalidDataException or IOException or NotSupportedException or System.Text.DecoderFallbackException) { throw new ContentException(400, "file_import_invalid", "The spreadsheet could not be read."); }
        var now = clock.GetUtcNow();
        var id = Guid.CreateVersion7();
        // Expired uploads are removed under the same lock before the new entry is added, so the
        // dictionary does not grow with abandoned uploads.
        lock (gate) { RemoveExpired(now); uploads[id] = new(fileName, data, now + UploadLifetime); }
        return new(id, fileName, data.Format, data.Delimiter, [.. data.Sheets.Select(InspectSheet)], now + UploadLifetime);
    }
    public async Task<RollingStockFilePreviewDto> PreviewAsync(Guid libraryId, RollingStockFilePreviewRequest request, CancellationToken cancellationToken)
    {
        await RequireLibraryAsync(libraryId, cancellationToken);
        var definition = (await definitions.GetAsync(request.DefinitionId, cancellationToken) ?? throw ContentException.Missing()).Validate();
        var upload = GetUpload(request.UploadId);
        if (upload.Data.Format != definition.Format) throw new ContentException(409, "file_import_definition_format", "The definition format does not match the uploaded file.");
        // A sheet named in the request overrides the definition's sheet. When neither names one,
        // the first sheet is used, and name matching ignores case.
        var sheetName = request.SheetName ?? definition.SheetName;
        var sheet = sheetName is null
            ? upload.Data.Sheets.First()
            : upload.Data.Sheets.FirstOrDefault(value => value.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase)) ?? throw new ContentException(400, "file_import_sheet", "The selected worksheet does not exist.");
        var mappings = ResolveMappings(definition, sheet);
        var sources = new List<RollingStockImportSource>();
        var issues = new List<RollingStockFileIssueDto>();
        var blankRows = 0;
        // With a header, data starts at index 1. Reported row numbers are index + 1, so they match
        // 1-based spreadsheet rows; for example, Rows[1] is reported as row 2.
        var firstDataRow = definition.HasHeader ? 1 : 0;
        // The 5000-row limit counts every row after the header, blank rows included.
        if (sheet.Rows.Count - firstDataRow > 5000) throw new ContentException(413, "file_import_too_many_rows", "Files may contain at most 5000 data rows.");
        for (var index = firstDataRow; index < sheet.Rows.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var row = sheet.Rows[index];
            // Rows whose cells are all empty or whitespace are counted and skipped rather than
            // reported.
            if (row.All(string.IsNullOrWhiteSpace)) { blankRows++; continue; }
            // Field errors from MapRow keep their column key. Domain validation failures are
            // reported without a column as "invalid", and the loop continues so that every bad row
            // is collected.
            try { sources.Add(MapRow(definition, mappings, row, index + 1)); }
            catch (RowException exception) { issues.Add(new(index + 1, exception.Column, exception.Message)); }
            catch (ContentValidationException) { issues.Add(new(index + 1, null, "invalid")); }
        }
        // Sources sharing an identity are flagged once per member with row 0, since the clash is
        // not tied to one row. For example, two rows with the same external reference add two
        // issues.
        foreach (var group in sources.GroupBy(value => value.ExternalReference, StringComparer.Ordinal).Where(group => group.Count() > 1))
            foreach (var _ in group) issues.Add(new(0, "external-reference", "duplicate"));
        // Any issue stops the preview entirely: no import preview is built, and only the first 200
        // issues are returned along with the blank-row count.
        if (issues.Count > 0)
            return new(null, [.. issues.Take(200)], blankRows);
        var preview = await importService.PreviewFileAsync(definition.Id, libraryId, upload.FileName, sources, cancellationToken);
        return new(preview, [], blankRows);
    }
    public async Task<RollingStockImportResultDto> ApplyAsync(Guid libraryId, RollingStockFileApplyRequest request, CancellationToken cancellationToken)
    {
        await RequireLibraryAsync(libraryId, cancellationToken);
        // Looking the definition up makes an unknown definition id fail as missing before the
        // import service runs.
        var definition = await definitions.GetAsync(request.DefinitionId, cancellationToken) ?? throw ContentException.Missing();
        return await importService.ApplyFileAsync(request.DefinitionId, libraryId, request.Import, cancellationToken);
    }
    public async Task<(RollingStockExportFile File, string FileName)> ExportAsync(Guid libraryId, Guid definitionId, CancellationToken cancellationToken)
    {
        // The library is loaded directly instead of through RequireLibraryAsync, because its slug
        // is needed for the file name.
        var library = await libraries.GetAsync(libraryId, cancellationToken) ?? throw ContentException.Missing();
        var definition = (await definitions.GetAsync(definitionId, cancellationToken) ?? throw ContentException.Missing()).Validate();
        var targets = await imports.ListTargetsAsync(libraryId, null, definitionId, cancellationToken);
        // Output columns follow each mapping's SourceIndex order, and with a header the first row
        // repeats each mapping's SourceColumn. A definition used for import therefore lays out the
        // exported file the same way.
        var mappings = definition.Mappings.OrderBy(value => value.SourceIndex).ToArray();
        var rows = new List<IReadOnlyList<string>>();
        if (definition.HasHeader)
            rows.Add([.. mappings.Select(value => value.SourceColumn)]);
        // Rows are sorted by sort order, then by name ignoring case. Each cell comes from
        // ExportValue for the mapped field.
        rows.AddRange(targets.OrderBy(value => value.Locomotive.Data.SortOrder).ThenBy(value => value.Locomotive.Data.Name, StringComparer.OrdinalIgnoreCase).Select(target => (IReadOnlyList<string>)[.. mappings.Select(mapping => ExportValue(mapping.Field, target))]));
        // The worksheet name falls back to "Rollmaterial" when the definition names none.
        var file = RollingStockFileWriter.Write(definition.Format, definition.Delimiter, definition.SheetName ?? "Rollmaterial", rows);
        var name = SafeFileName(library.Library.Metadata.Slug + "-" + definition.Name);
        return (file, name + "." + file.Extension);
    }
    public static IReadOnlyList<RollingStockTransferFieldDto> Fields() => [.. RollingStockTransferFields.All.Select(value => new RollingStockTransferFieldDto(value.Key, value.NameDe, value.NameEn, value.Required))];
    private async Task RequireLibraryAsync(Guid libraryId, CancellationToken cancellationToken)
    { if (await libraries.GetAsync(libraryId, cancellationToken) is not { } _) throw ContentException.Missing(); }
    /// <summary>
    /// Expired entries are pruned before the lookup, so a missing id and a timed-out upload both
    /// produce the same 409 error, which asks for a new upload.
    /// </summary>
    private StoredUpload GetUpload(Guid id) { lock (gate) { var now = clock.GetUtcNow(); RemoveExpired(now); if (!uploads.TryGetValue(id, out var upload) || upload.Expires <= now) throw new ContentException(409, "file_upload_expired", "Upload the file again."); return upload; } }
    private void RemoveExpired(DateTimeOffset now) { foreach (var id in uploads.Where(pair => pair.Value.Expires <= now).Select(pair => pair.Key).ToArray()) uploads.Remove(id); }
    /// <summary>
    /// Always treats the first row as the header, since no definition is chosen yet. Width is the
    /// longest row, so ragged rows still get a column for each position. Each column shows up to
    /// three non-empty samples from the later rows, and the reported row count excludes the first
    /// row (0 for an empty sheet).
    /// </summary>
    private static RollingStockFileSheetDto InspectSheet(RollingStockFileSheet sheet)
    {
        var width = sheet.Rows.Count == 0 ? 0 : sheet.Rows.Max(row => row.Count);
        var headers = HeaderNames(sheet.Rows.FirstOrDefault(), width);
        var values = Enumerable.Range(0, width).Select(index => new RollingStockFileColumnDto(index, headers[index], [.. sheet.Rows.Skip(1).Select(row => Cell(row, index)).Where(value => value.Length > 0).Take(3)], Suggest(headers[index]))).ToArray();
        return new(sheet.Name, Math.Max(0, sheet.Rows.Count - 1), values);
    }
    /// <summary>
    /// A header name wins only when its normalized form occurs exactly once in the sheet; otherwise
    /// the stored SourceIndex is used. For example, headers "Länge" and "Lange" both normalize to
    /// "lange", so a mapping for either falls back to its index. A resolved index outside the sheet
    /// width rejects the whole preview.
    /// </summary>
    private static IReadOnlyList<(RollingStockTransferMapping Mapping, int SourceIndex)> ResolveMappings(RollingStockTransferDefinition definition, RollingStockFileSheet sheet)
    {
        var width = sheet.Rows.Count == 0 ? 0 : sheet.Rows.Max(row => row.Count);
        var names = HeaderNames(definition.HasHeader ? sheet.Rows.FirstOrDefault() : null, width);
        var byName = names.Select((name, index) => (Name: Normalize(name), Index: index)).GroupBy(value => value.Name, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Select(value => value.Index).ToArray(), StringComparer.Ordinal);
        List<(RollingStockTransferMapping, int)> result = [];
        foreach (var mapping in definition.Mappings)
        {
            var key = Normalize(mapping.SourceColumn);
            var resolved = definition.HasHeader && byName.TryGetValue(key, out var indexes) && indexes.Length == 1 ? indexes[0] : mapping.SourceIndex;
            if (resolved < 0 || resolved >= width) throw new ContentException(400, "file_import_mapping", $"Mapped column '{mapping.SourceColumn}' is missing.");
            result.Add((mapping, resolved));
        }
        return result;
    }
    private static RollingStockImportSource MapRow(RollingStockTransferDefinition definition, IReadOnlyList<(RollingStockTransferMapping Mapping, int SourceIndex)> mappings, IReadOnlyList<string> row, int rowNumber)
    {
        // Cells are trimmed, and a short row yields "" through Cell. ToDictionary requires that
        // each field is mapped at most once.
        var values = mappings.ToDictionary(value => value.Mapping.Field, value => Cell(row, value.SourceIndex).Trim(), StringComparer.Ordinal);
        // The set of mapped field names is passed on in the details, so unmapped fields can be
        // told apart from mapped but empty ones.
        var set = values.Keys.ToHashSet(StringComparer.Ordinal);
        string Value(string field) => values.GetValueOrDefault(field) ?? "";
        var name = RequiredText(Value("name"), "name", 120);
        var shortName = Text(Value("short-name"), "short-name", 120);
        var manufacturer = Text(Value("manufacturer"), "manufacturer", 120);
        var model = Text(Value("model"), "model", 120);
        var railwayCompany = Text(Value("railway-company"), "railway-company", 120);
        var roadNumber = Text(Value("road-number"), "road-number", 120);
        var description = Text(Value("description"), "description", 2000);
        var lengthMm = OptionalInt(Value("length-mm"), "length-mm", 0, int.MaxValue);
        var sortOrder = OptionalInt(Value("sort-order"), "sort-order", 0, 1_000_000) ?? 0;
        var favorite = OptionalBool(Value("favorite"), "favorite") ?? false;
        var active = OptionalBool(Value("active"), "active") ?? true;
        // Scale, type and protocol are parsed only when mapped. A mapped but empty cell normalizes
        // to "" and also maps to the unknown value.
        var scale = set.Contains("scale") ? Scale(values["scale"]) : "unknown";
        var locomotiveType = set.Contains("locomotive-type") ? LocomotiveTypeValue(values["locomotive-type"]) : LocomotiveType.Unknown;
        var protocol = set.Contains("decoder-protocol") ? Protocol(values["decoder-protocol"]) : DecoderProtocol.Unknown;
        var address = OptionalInt(Value("decoder-address"), "decoder-address", 0, 16_383);
        var speed = OptionalInt(Value("speed-steps"), "speed-steps", 0, 128);
        // After the 0 to 128 range check, only the step counts 14, 27, 28, 31 and 128 are
        // accepted; an empty cell stays null.
        if (speed is not (null or 14 or 27 or 28 or 31 or 128)) throw new RowException("speed-steps", "unsupported");
        var details = new RollingStockImportDetails(shortName, manufacturer, model, railwayCompany, roadNumber, description, lengthMm, scale, active, sortOrder, set);
        // These domain objects are built only to run their validation and are then discarded. The
        // fixed visual style and colour only satisfy the constructor, and any
        // ContentValidationException becomes an "invalid" issue in PreviewAsync.
        new LocomotiveData(name, shortName, manufacturer, model, railwayCompany, roadNumber, description, lengthMm, favorite, active, sortOrder, locomotiveType, default(LocomotiveVisualType), "electric-classic", "#368B73", scale).Validate();
        new DecoderData("", "", protocol, address, speed, "").Validate();
        var externalReference = Value("external-reference");
        // Without an external reference, the identity basis is every mapped field as
        // "field=value", sorted by field and joined with the unit separator U+001F. The same row
        // content under the same definition therefore produces the same identity, and changing any
        // mapped cell changes it.
        var basis = externalReference.Length > 0 ? externalReference : string.Join('\u001f', mappings.OrderBy(value => value.Mapping.Field).Select(value => $"{value.Mapping.Field}={Cell(row, value.SourceIndex).Trim()}"));
        // A reference already in "file:" + 64 hex form is reused in lowercase, so exported
        // identities round-trip. Any other basis is hashed together with the definition id. The
        // result looks like "file:" followed by lowercase SHA-256 hex, so an identical reference
        // under two definitions gives two identities.
        var identity = CanonicalFileIdentity().IsMatch(externalReference) ? externalReference.ToLowerInvariant() : "file:" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{definition.Id:D}\u001f{basis}"))).ToLowerInvariant();
        return new(identity, name, address, RollingStockValues.Key(protocol), speed, favorite, locomotiveType, [], details);
    }
    /// <summary>
    /// Produces the text MapRow accepts on re-import: booleans as "true"/"false", numbers in
    /// invariant culture and enum values as their keys. A missing decoder or an unknown field
    /// yields an empty cell.
    /// </summary>
    private static string ExportValue(string field, PelroVik.Application.RollingStockImportTarget target) => field switch
    {
        "external-reference" => target.ImportExternalReference ?? "",
        "name" => target.Locomotive.Data.Name,
        "short-name" => target.Locomotive.Data.ShortName,
        "manufacturer" => target.Locomotive.Data.Manufacturer,
        "model" => target.Locomotive.Data.Model,
        "railway-company" => target.Locomotive.Data.RailwayCompany,
        "road-number" => target.Locomotive.Data.RoadNumber,
        "description" => target.Locomotive.Data.Description,
        "length-mm" => Number(target.Locomotive.Data.LengthMm),
        "scale" => target.Locomotive.Data.Scale,
        "favorite" => target.Locomotive.Data.Favorite ? "true" : "false",
        "active" => target.Locomotive.Data.Active ? "true" : "false",
        "sort-order" => Number(target.Locomotive.Data.SortOrder),
        "locomotive-type" => RollingStockValues.Key(target.Locomotive.Data.LocomotiveType),
        "decoder-protocol" => target.Decoder is null ? "" : RollingStockValues.Key(target.Decoder.Protocol),
        "decoder-address" => Number(target.Decoder?.Address),
        "speed-steps" => Number(target.Decoder?.SpeedSteps),
        _ => ""
    };
    private static string Number(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Out-of-range indexes, including negative ones, read as an empty cell instead of throwing.
    /// </summary>
    private static string Cell(IReadOnlyList<string> row, int index) => index >= 0 && index < row.Count ? row[index] : "";
    /// <summary>
    /// Builds one display name per column. Empty headers become "Spalte" plus the letter name, and
    /// repeats, compared ignoring case, get a counter. For example, "Name", "name" and "" become
    /// "Name", "name (2)" and "Spalte C".
    /// </summary>
    private static string[] HeaderNames(IReadOnlyList<string>? firstRow, int width)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var result = new string[width];
        for (var index = 0; index < width; index++)
        {
            var name = (firstRow is null ? "" : Cell(firstRow, index).Trim());
            if (name.Length == 0) name = "Spalte " + ColumnName(index);
            counts.TryGetValue(name, out var count);
            counts[name] = ++count;
            result[index] = count == 1 ? name : $"{name} ({count})";
        }
        return result;
    }
    private static string? Suggest(string header)
    {
        var key = Normalize(header);
        // Returns the first field key whose alias list contains the normalized header, or null
        // when none does, since the default pair has a null key.
        return Aliases.FirstOrDefault(pair => pair.Value.Contains(key, StringComparer.Ordinal)).Key;
    }
    /// <summary>
    /// Lowercases, folds ß and the umlauts, then strips every remaining character outside a-z and
    /// 0-9. For example, "Länge (mm)" becomes "langemm", and other accented letters are removed
    /// entirely.
    /// </summary>
    private static string Normalize(string value) => NonAlphaNumeric().Replace(value.Trim().ToLowerInvariant().Replace("ß", "ss", StringComparison.Ordinal).Replace("ä", "a", StringComparison.Ordinal).Replace("ö", "o", StringComparison.Ordinal).Replace("ü", "u", StringComparison.Ordinal), "");
    private static string RequiredText(string value, string field, int maximum) => value.Length > 0 ? Text(value, field, maximum) : throw new RowException(field, "required");
    private static string Text(string value, string field, int maximum) => value.Length <= maximum ? value : throw new RowException(field, "too-long");
    private static int? OptionalInt(string value, string field, int minimum, int maximum)
    {
        if (value.Length == 0) return null;
        // Non-integer text gets a second try as a floating value, which accepts forms such as
        // "12.0" or "1e3". The value must be a whole number within int range whose cast equals the
        // original; "12.5" fails with "integer".
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var floating) && Math.Abs(floating % 1) < double.Epsilon && floating is >= int.MinValue and <= int.MaxValue && (result = (int)floating) == floating) { }
            else throw new RowException(field, "integer");
        if (result < minimum || result > maximum) throw new RowException(field, "range");
        return result;
    }
    private static bool? OptionalBool(string value, string field)
    {
        if (value.Length == 0) return null;
        // Normalization makes "Ja", " YES " and "x" all valid. Any unlisted text, including "ok",
        // is an error instead of a default.
        return Normalize(value) switch { "true" or "yes" or "ja" or "1" or "x" => true, "false" or "no" or "nein" or "0" => false, _ => throw new RowException(field, "boolean") };
    }
    /// <summary>
    /// Accepts gauge names or ratios with punctuation stripped by Normalize. For example, "1:87"
    /// becomes "187", which maps to "h0", and "1:22,5" becomes "1225", which maps to "2".
    /// </summary>
    private static string Scale(string value) => Normalize(value) switch { "unknown" or "unbekannt" or "" => "unknown", "z" or "1220" => "z", "n" or "1160" => "n", "tt" or "1120" => "tt", "h0" or "ho" or "187" => "h0", "s" or "164" => "s", "0" or "145" => "0", "1" or "132" => "1", "2" or "1225" => "2", _ => throw new RowException("scale", "unsupported") };
    private static LocomotiveType LocomotiveTypeValue(string value) => Normalize(value) switch { "unknown" or "unbekannt" or "" => LocomotiveType.Unknown, "electric" or "elektro" or "elok" => LocomotiveType.Electric, "diesel" or "diesellok" => LocomotiveType.Diesel, "steam" or "dampflok" or "dampf" => LocomotiveType.Steam, "multipleunit" or "triebzug" => LocomotiveType.MultipleUnit, "railcar" or "triebwagen" => LocomotiveType.Railcar, "shunter" or "rangierlok" => LocomotiveType.Shunter, "other" or "andere" => LocomotiveType.Other, _ => throw new RowException("locomotive-type", "unsupported") };
    private static DecoderProtocol Protocol(string value) => Normalize(value) switch { "unknown" or "unbekannt" or "" => DecoderProtocol.Unknown, "dcc" => DecoderProtocol.Dcc, "mfx" or "m4" => DecoderProtocol.Mfx, "mm" or "motorola" or "marklinmotorola" => DecoderProtocol.Motorola, "selectrix" or "sx1" or "sx" => DecoderProtocol.Selectrix, "other" or "andere" => DecoderProtocol.Other, _ => throw new RowException("decoder-protocol", "unsupported") };
    private static string SafeFileName(string value)
    {
        // Characters the platform forbids in file names become '-', and leading or trailing spaces
        // and dots are trimmed. An empty result falls back to a fixed name, and longer names are
        // cut to 100 characters.
        var result = new string(value.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '-' : character).ToArray()).Trim(' ', '.');
        return result.Length == 0 ? "pelrovik-rollmaterial" : result[..Math.Min(100, result.Length)];
    }
    /// <summary>
    /// Converts a 0-based index to a spreadsheet letter name. The loop decrements before each
    /// digit, so there is no zero digit: index 0 gives "A", 25 gives "Z", and 26 gives value 27,
    /// then 26 → 'A' with remainder 1, then 0 → 'A', producing "AA".
    /// </summary>
    private static string ColumnName(int index)
    {
        var value = index + 1;
        var result = "";
        while (value > 0) { value--; result = $"{(char)('A' + value % 26)}{result}"; value /= 26; }
        return result;
    }
    private static RollingStockTransferDefinitionDto ToDto(RollingStockTransferDefinition value) => new(value.Id, value.Name, value.Format, value.Delimiter, value.HasHeader, value.SheetName, [.. value.Mappings.Select(mapping => new RollingStockTransferMappingDto(mapping.SourceIndex, mapping.SourceColumn, mapping.Field))], value.IsBuiltIn, value.CreatedAtUtc, value.UpdatedAtUtc);
    private sealed record StoredUpload(string FileName, RollingStockFileData Data, DateTimeOffset Expires);
    /// <summary>
    /// Carries the field key of the failing column, with a short code such as "required", "range"
    /// or "unsupported" as its message. PreviewAsync turns it into a row issue.
    /// </summary>
    private sealed class RowException : Exception
    {
        public RowException(string column, string message) : base(message) => Column = column;
        public string Column { get; }
    }
    /// <summary>
    /// Matches runs of characters outside lowercase letters and digits. Normalize lowercases the
    /// input first, so uppercase letters survive as their lowercase forms.
    /// </summary>
    [GeneratedRegex("[^a-z0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex NonAlphaNumeric();
    /// <summary>
    /// Matches the exact identity form that MapRow produces, so existing file identities are
    /// recognised and reused.
    /// </summary>
    [GeneratedRegex("^file:[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex CanonicalFileIdentity();
}
