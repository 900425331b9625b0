/*
 * Builds rolling-stock import previews from a connected command station or from already-parsed
 * file entries, keeps them in memory for a limited time, and turns a client's per-item decisions
 * into an import job. Preview methods validate the source data, match it against the library's
 * existing locomotives, and store the result under a fresh id in a lock-guarded dictionary. Apply
 * methods find that entry, check that it belongs to the same system or definition and library and
 * has not expired, validate the decisions, remove the entry and pass the job to the repository. A
 * preview must therefore be created before apply, and each preview can be applied at most once.
 */
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Domain;
using PelroVik.Server.Runtime;

namespace PelroVik.Server.Services;

public sealed class RollingStockImportService(DigitalSystemService systems, IRollingStockLibraryRepository libraries, IRollingStockImportRepository repository,
    AdapterOperationRegistry operations, AdapterRuntimeRegistry adapters, TimeProvider clock)
{
    /// <summary>
    /// Previews expire 15 minutes after creation; the stored Expires value and the expiry returned
    /// to the client both come from this.
    /// </summary>
    static readonly TimeSpan PreviewLifetime = TimeSpan.FromMinutes(15);
    readonly DigitalSystemService _systems = systems;
    readonly IRollingStockLibraryRepository _libraries = libraries;
    readonly IRollingStockImportRepository _repository = repository;
    readonly AdapterOperationRegistry _operations = operations;
    readonly AdapterRuntimeRegistry _adapters = adapters;
    readonly TimeProvider _clock = clock;
    /// <summary>
    /// Dictionary is not safe for concurrent use, so every read and write of previews goes through
    /// this lock.
    /// </summary>
    readonly object gate = new();
    /// <summary>
    /// Entries are keyed by preview id and leave only through the expiry sweep in StorePreview or a
    /// successful apply.
    /// </summary>
    readonly Dictionary<Guid, StoredPreview> previews = [];

    public async Task<DigitalSystemConnectionTestDto> TestConnectionAsync(Guid digitalSystemId, CancellationToken cancellationToken)
    {
        // Passing true also admits Z21 LAN systems, which roster import rejects.
        var system = await RequireSystemAsync(digitalSystemId, cancellationToken, true);
        RequireCapability(system.AdapterId, diagnostics: true);
        // Host and port are non-null here because RequireSystemAsync rejects systems without them;
        // a connection test gets 30 seconds.
        var result = await _operations.ExecuteAsync(system.AdapterId, Contracts.Adapter.V1.AdapterOperationKind.TestConnection,
            system.ConnectionHost!, system.ConnectionPort!.Value, TimeSpan.FromSeconds(30), cancellationToken);
        // A successful result with no connection-test payload still counts as a failure; the
        // adapter's own error text replaces the default message when it has one.
        if (!result.Success || result.ConnectionTest is null)
            throw new ContentException(502, "digital_system_connection_failed",
                string.IsNullOrWhiteSpace(result.Error) ? "The digital-system connection test failed." : result.Error);
        return new(result.ConnectionTest.Connected, result.ConnectionTest.ProtocolVersion,
            result.ConnectionTest.ApplicationVersion, result.ConnectionTest.HardwareVersion, result.ConnectionTest.Status);
    }

    public async Task<RollingStockImportPreviewDto> PreviewAsync(Guid digitalSystemId, Guid libraryId, CancellationToken cancellationToken)
    {
        var system = await RequireSystemAsync(digitalSystemId, cancellationToken);
        // The library is checked before the adapter is contacted, so a bad library id fails
        // without network traffic.
        if (await _libraries.GetAsync(libraryId, cancellationToken) is null) throw ContentException.Missing();
        RequireCapability(system.AdapterId, diagnostics: false);
        var result = await _operations.ExecuteAsync(system.AdapterId, Contracts.Adapter.V1.AdapterOperationKind.ReadRollingStock,
            system.ConnectionHost!, system.ConnectionPort!.Value, TimeSpan.FromMinutes(2), cancellationToken);
        if (!result.Success)
            throw new ContentException(502, "rolling_stock_import_read_failed",
                string.IsNullOrWhiteSpace(result.Error) ? "Could not read the command-station locomotive roster." : result.Error);
        // MapSource throws on any invalid entry, so one bad locomotive fails the whole preview.
        var source = result.RollingStock.Select(MapSource).ToArray();
        // Decisions are later looked up by external reference, so references must be unique: three
        // entries carrying only two distinct references give 2 != 3 and are rejected. Ordinal
        // comparison keeps "A1" and "a1" distinct.
        if (source.Select(item => item.ExternalReference).Distinct(StringComparer.Ordinal).Count() != source.Length)
            throw new ContentException(502, "invalid_adapter_data", "The adapter returned duplicate external references.");
        // Targets are scoped to this library and this digital system, with no file definition.
        var targets = await _repository.ListTargetsAsync(libraryId, digitalSystemId, null, cancellationToken);
        // Favorites take part in matching for every roster system except ECoS TCP.
        var matched = RollingStockImportMatcher.Match(source, targets, system.Type != "ecos-tcp");
        return StorePreview(digitalSystemId, null, libraryId, matched, "digital-system", system.Metadata.Name);
    }

    public async Task<RollingStockImportPreviewDto> PreviewFileAsync(Guid definitionId, Guid libraryId, string sourceName, IReadOnlyList<RollingStockImportSource> sources, CancellationToken cancellationToken)
    {
        if (await _libraries.GetAsync(libraryId, cancellationToken) is null) throw ContentException.Missing();
        // In the file path duplicates are reported as a validation error of the submitted data
        // rather than as a 502 from an adapter.
        if (sources.Select(item => item.ExternalReference).Distinct(StringComparer.Ordinal).Count() != sources.Count)
            throw new ContentValidationException("The file contains duplicate external identities.");
        var targets = await _repository.ListTargetsAsync(libraryId, null, definitionId, cancellationToken);
        var matched = RollingStockImportMatcher.Match(sources, targets, includeFavorites: true);
        return StorePreview(null, definitionId, libraryId, matched, "file", sourceName);
    }

    /// <summary>
    /// Exactly one of systemId and definitionId is set, depending on the source; the preview id is
    /// time-ordered version 7.
    /// </summary>
    RollingStockImportPreviewDto StorePreview(Guid? systemId, Guid? definitionId, Guid libraryId,
        IReadOnlyList<RollingStockImportCandidate> matched, string sourceKind, string sourceName)
    {
        var now = _clock.GetUtcNow();
        var id = Guid.CreateVersion7();
        lock (gate)
        {
            // Expired entries are collected into an array first because the dictionary cannot be
            // modified while it is being enumerated; an entry expiring exactly now is also
            // removed.
            foreach (var expired in previews.Where(pair => pair.Value.Expires <= now).Select(pair => pair.Key).ToArray()) previews.Remove(expired);
            previews[id] = new(systemId, definitionId, libraryId, now.Add(PreviewLifetime), matched, sourceKind, sourceName);
        }
        // The DTO is built outside the lock from the same now, so its created and expiry times
        // match the stored entry.
        return ToDto(id, systemId, definitionId, libraryId, now, now.Add(PreviewLifetime), matched, sourceKind);
    }

    public async Task<RollingStockImportResultDto> ApplyAsync(Guid digitalSystemId, RollingStockImportApplyRequest request, CancellationToken cancellationToken)
    {
        // This checks only that the system is still a roster-import system; applying talks to the
        // repository, not the adapter, so no capability check is needed.
        await RequireSystemAsync(digitalSystemId, cancellationToken);
        return await ApplyCoreAsync(digitalSystemId, null, null, request, cancellationToken);
    }

    public Task<RollingStockImportResultDto> ApplyFileAsync(Guid definitionId, Guid libraryId, RollingStockImportApplyRequest request, CancellationToken cancellationToken)
        => ApplyCoreAsync(null, definitionId, libraryId, request, cancellationToken);

    /// <summary>
    /// System and definition ids must equal the stored ones exactly, so a preview made from a
    /// command station cannot be applied through the file path or the reverse. A null
    /// expectedLibraryId skips the library check, which the system path relies on.
    /// </summary>
    async Task<RollingStockImportResultDto> ApplyCoreAsync(Guid? digitalSystemId, Guid? definitionId, Guid? expectedLibraryId, RollingStockImportApplyRequest request, CancellationToken cancellationToken)
    {
        StoredPreview stored;
        lock (gate)
            if (!previews.TryGetValue(request.PreviewId, out stored!)
                || stored.SystemId != digitalSystemId || stored.DefinitionId != definitionId
                || expectedLibraryId is not null && stored.LibraryId != expectedLibraryId.Value
                || stored.Expires <= _clock.GetUtcNow())
                throw new ContentException(409, "import_preview_expired", "Create a new import preview.");
        // Equal counts plus distinct references are not enough alone; the per-item lookup below
        // catches a decision whose reference names no preview item, such as three distinct
        // decisions where one is unknown.
        if (request.Decisions is null || request.Decisions.Count != stored.Items.Count
            || request.Decisions.Select(item => item.ExternalReference).Distinct(StringComparer.Ordinal).Count() != request.Decisions.Count)
            throw new ContentValidationException("Provide exactly one decision for every preview item.");
        var byReference = request.Decisions.ToDictionary(item => item.ExternalReference, StringComparer.Ordinal);
        var decisions = new List<RollingStockImportDecision>();
        foreach (var item in stored.Items)
        {
            if (!byReference.TryGetValue(item.Source.ExternalReference, out var value)
                || value.Action is not ("new" or "merge" or "skip"))
                throw new ContentValidationException("Every preview item requires a valid new, merge or skip decision.");
            // A target sent in the request overrides the target the matcher proposed.
            var target = value.TargetLocomotiveId ?? item.TargetLocomotiveId;
            // Merging into a locomotive the matcher did not offer is refused, even if that id
            // exists in the library.
            if (value.Action == "merge" && (target is null || item.Matches.All(match => match.Locomotive.Id != target.Value)))
                throw new ContentValidationException("Merge must select one of the proposed target locomotives.");
            if (value.Action == "new" && item.MissingFromSource)
                throw new ContentValidationException("An external object that no longer exists cannot be imported as new.");
            // A target id is kept only for merge decisions; new and skip always carry null.
            decisions.Add(new(item.Source, value.Action, value.Action == "merge" ? target : null));
        }
        // The job is stamped with the apply time, not the preview time, and takes the library from
        // the stored preview.
        var job = new RollingStockImportJob(Guid.CreateVersion7(), digitalSystemId, stored.LibraryId, _clock.GetUtcNow(),
            decisions, definitionId, stored.SourceKind, stored.SourceName);
        // Validation above ran outside the lock, so two concurrent applies of one preview can both
        // reach this point; only one Remove succeeds and the other gets 409. The entry is removed
        // before the repository call, so a failed apply needs a new preview.
        lock (gate)
            if (!previews.Remove(request.PreviewId))
                throw new ContentException(409, "import_preview_expired", "Create a new import preview.");
        var result = await _repository.ApplyAsync(job, cancellationToken);
        return new(result.JobId, result.Imported, result.Merged, result.Skipped, result.LocomotiveIds, result.CompletedAtUtc);
    }

    /// <summary>
    /// Connection tests accept ECoS TCP, Z21 LAN and Märklin CAN; every other caller accepts only
    /// ECoS TCP and Märklin CAN. Both also require a configured host and port.
    /// </summary>
    async Task<DigitalSystem> RequireSystemAsync(Guid id, CancellationToken cancellationToken, bool connectionTest = false)
    {
        var system = await _systems.GetAsync(id, cancellationToken);
        bool networkSystem = connectionTest
            ? system.Type is "ecos-tcp" or "z21-lan" or "marklin-can"
            : system.Type is "ecos-tcp" or "marklin-can";
        if (!networkSystem || system.ConnectionHost is null || system.ConnectionPort is null)
            throw new ContentException(409, connectionTest ? "not_network_digital_system" : "not_roster_import_system",
                connectionTest ? "This operation requires a configured ECoS TCP, Z21 LAN or Märklin CAN digital system."
                : "This operation requires a configured ECoS TCP or Märklin CAN digital system.");
        return system;
    }

    void RequireCapability(Guid adapterId, bool diagnostics)
    {
        // Only an adapter whose runtime status is connected qualifies; otherwise the request fails
        // with 409.
        var status = _adapters.Snapshot().SingleOrDefault(value => value.AdapterId == adapterId && value.Status == "connected")
            ?? throw new ContentException(409, "adapter_unavailable", "The configured digital-system adapter is not connected.");
        // The && terms bind before ||, so diagnostics selects which capability is checked: a
        // matching diagnostics protocol version, or roster import support. A null Capabilities
        // fails either check.
        if (!diagnostics && status.Capabilities?.RollingStockImport != true
            || diagnostics && status.Capabilities?.DiagnosticsProtocolVersion != AdapterApiProtocol.Version)
            throw new ContentException(409, "adapter_capability_unavailable", "The connected adapter does not support this operation.");
    }

    static RollingStockImportSource MapSource(Contracts.Adapter.V1.AdapterRollingStockEntry value)
    {
        // Null values become empty strings and then fail the length check below.
        var reference = value.ExternalReference?.Trim() ?? "";
        var name = value.Name?.Trim() ?? "";
        // References must be 1 to 120 ASCII non-control characters, names 1 to 120 characters, and
        // addresses 1 to 16383.
        if (reference.Length is < 1 or > 120 || reference.Any(character => character > 127 || char.IsControl(character))
            || name.Length is < 1 or > 120 || value.Address is < 1 or > 16383)
            throw new ContentException(502, "invalid_adapter_data", "The adapter returned invalid locomotive identity data.");
        DecoderProtocol protocol;
        try { protocol = RollingStockValues.Parse<DecoderProtocol>(value.Protocol); }
        catch (ContentValidationException) { throw new ContentException(502, "invalid_adapter_data", "The adapter returned an unknown decoder protocol."); }
        // A speed-step value of 0 means unspecified and is stored as null.
        int? speedSteps = value.SpeedSteps == 0 ? null : value.SpeedSteps;
        // This DecoderData exists only to run its validation over protocol, address and speed
        // steps; the object is discarded.
        new DecoderData("", "", protocol, value.Address, speedSteps, "").Validate();
        LocomotiveType type;
        // An unrecognised locomotive type becomes Unknown instead of failing the preview.
        try { type = RollingStockValues.Parse<LocomotiveType>(value.LocomotiveType); }
        catch (ContentValidationException) { type = LocomotiveType.Unknown; }
        // A blank function name becomes F plus the number, so function 5 becomes "F5"; an icon key
        // not in the catalog becomes "generic". The second projection replaces each name with the
        // one FunctionData validation returns.
        var functions = value.Functions.Select(function => new RollingStockImportFunction(function.FunctionNumber,
            function.Description ?? "", string.IsNullOrWhiteSpace(function.Name) ? $"F{function.FunctionNumber}" : function.Name.Trim(),
            RollingStockCatalog.FunctionIcons.Any(icon => icon.Key == function.IconKey) ? function.IconKey : "generic",
            function.Momentary ? FunctionMode.Momentary : FunctionMode.Toggle)).Select(function => function with
            {
                Name = new FunctionData(function.Number, function.Name, FunctionIconType.BuiltIn, function.IconKey, null, function.Mode).Validate().Name!,
            }).ToArray();
        // Function numbers must be unique within one locomotive.
        if (functions.Select(function => function.Number).Distinct().Count() != functions.Length)
            throw new ContentException(502, "invalid_adapter_data", "The adapter returned duplicate function numbers.");
        // The protocol is stored as its key string, and adapter sources carry no extra details.
        return new RollingStockImportSource(reference, name, value.Address, RollingStockValues.Key(protocol), speedSteps,
            value.Favorite, type, functions, null);
    }

    /// <summary>
    /// Flattens stored candidates into the response, turning enum values into key strings and
    /// keeping each match's name, decoder protocol and address.
    /// </summary>
    static RollingStockImportPreviewDto ToDto(Guid id, Guid? systemId, Guid? definitionId, Guid libraryId, DateTimeOffset created, DateTimeOffset expires, IReadOnlyList<RollingStockImportCandidate> items, string sourceKind) => new(id, systemId, libraryId, created, expires,
        items.Select(item => new RollingStockImportPreviewItemDto(new(item.Source.ExternalReference, item.Source.Name,
            item.Source.Address, item.Source.Protocol, item.Source.SpeedSteps, item.Source.Favorite,
            RollingStockValues.Key(item.Source.LocomotiveType),
            item.Source.Functions.Select(function => new RollingStockImportFunctionDto(function.Number, function.SourceDescription, function.Name, function.IconKey, RollingStockValues.Key(function.Mode))).ToArray(),
            Details(item.Source)),
            item.State, item.ProposedAction, item.TargetLocomotiveId, item.Matches.Select(match => new RollingStockImportMatchDto(match.Locomotive.Id,
            match.Locomotive.Data.Name, match.Decoder is null ? null : RollingStockValues.Key(match.Decoder.Protocol), match.Decoder?.Address)).ToArray(), item.Differences, item.MissingFromSource)).ToArray(),
        definitionId, sourceKind);

    /// <summary>
    /// Returns null when the source lists no mapped fields, so those sources send no details
    /// object. Numbers are formatted with the invariant culture, which keeps the output the same
    /// under any server locale.
    /// </summary>
    static IReadOnlyDictionary<string, string>? Details(RollingStockImportSource source)
    {
        var fields = source.Details?.MappedFields;
        if (fields is null) return null;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in fields)
            values[field] = (field switch
            {
                "manufacturer" => source.Details!.Manufacturer,
                "model" => source.Details!.Model,
                "railway-company" => source.Details!.RailwayCompany,
                "scale" => source.Details!.Scale,
                "road-number" => source.Details!.RoadNumber,
                "length-mm" => source.Details!.LengthMm?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "description" => source.Details!.Description,
                "short-name" => source.Details!.ShortName,
                "sort-order" => source.Details!.SortOrder.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "active" => source.Details!.Active.ToString(),
                _ => null,
            })!;
        return values;
    }

    /// <summary>
    /// Holds a preview together with the scope it was made for, so apply can reject a request that
    /// targets another system, definition or library.
    /// </summary>
    sealed record StoredPreview(Guid? SystemId, Guid? DefinitionId, Guid LibraryId, DateTimeOffset Expires,
        IReadOnlyList<RollingStockImportCandidate> Items, string SourceKind, string SourceName);
}
