/*
 * Defines the catalog of rolling stock transfer fields, matches imported rolling stock sources
 * against existing targets, and maintains rolling stock libraries. Match walks each source through
 * a fixed cascade: external reference, then decoder protocol plus address, then normalized name.
 * The first stage that finds any target decides the candidate's status, action and differing field
 * names. Targets whose external reference no source supplies are appended as skipped. Differences
 * chooses which fields to compare from the source's optional Details mapping. The library service
 * runs saves and deletes through the mutation runner, keeps the active setup's library reference
 * in step with renamed metadata, and refuses to delete libraries that setups still use.
 */
using System.Text.RegularExpressions;

using Microsoft.Extensions.Logging;

using PelroVik.Domain;

namespace PelroVik.Application;

/// <summary>Stable roundtrip field identity and presentation metadata.</summary>
public sealed record RollingStockTransferField(
    string Key,
    string NameDe,
    string NameEn,
    bool Required = false)
{
}

/// <summary>Exact roundtrip field catalog.</summary>
public static class RollingStockTransferFields
{
    /// <summary>
    /// Of the seventeen entries only name is required; the keys are the strings the matcher passes
    /// to Details.Maps, while reported differences use partly different names such as protocol and
    /// address.
    /// </summary>
    public static readonly IReadOnlyList<RollingStockTransferField> All = new[]
    {
        new RollingStockTransferField("external-reference", "Externe ID", "External ID"),
        new RollingStockTransferField("name", "Name", "Name", true),
        new RollingStockTransferField("short-name", "Kurzname", "Short name"),
        new RollingStockTransferField("manufacturer", "Hersteller", "Manufacturer"),
        new RollingStockTransferField("model", "Modell", "Model"),
        new RollingStockTransferField("railway-company", "Bahngesellschaft", "Railway company"),
        new RollingStockTransferField("road-number", "Betriebsnummer", "Road number"),
        new RollingStockTransferField("description", "Beschreibung", "Description"),
        new RollingStockTransferField("length-mm", "Länge (mm)", "Length (mm)"),
        new RollingStockTransferField("scale", "Massstab", "Scale"),
        new RollingStockTransferField("favorite", "Favorit", "Favorite"),
        new RollingStockTransferField("active", "Aktiv", "Active"),
        new RollingStockTransferField("sort-order", "Sortierung", "Sort order"),
        new RollingStockTransferField("locomotive-type", "Loktyp", "Locomotive type"),
        new RollingStockTransferField("decoder-protocol", "Decoderprotokoll", "Decoder protocol"),
        new RollingStockTransferField("decoder-address", "Decoderadresse", "Decoder address"),
        new RollingStockTransferField("speed-steps", "Fahrstufen", "Speed steps")
    };

    /// <summary>
    /// Ordinal set, so key lookups are case-sensitive.
    /// </summary>
    public static readonly IReadOnlySet<string> Keys = All.Select(value => value.Key).ToHashSet(StringComparer.Ordinal);
}

/// <summary>Pure deterministic identity matching for rolling stock exchange sources and external bindings.</summary>
public static partial class RollingStockImportMatcher
{
    /// <summary>
    /// Returns one candidate per source plus one per orphaned target; includeFavorites controls
    /// whether favorite flags count as a difference.
    /// </summary>
    public static IReadOnlyList<RollingStockImportCandidate> Match(
        IReadOnlyList<RollingStockImportSource> sources,
        IReadOnlyList<RollingStockImportTarget> targets,
        bool includeFavorites = true)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(targets);
        var candidates = new List<RollingStockImportCandidate>();
        foreach (var source in sources)
        {
            // Stage one ties a source to targets whose import reference, or failing that binding
            // reference, equals its own under ordinal string equality.
            var references = targets.Where(target => ExternalReference(target) == source.ExternalReference).ToArray();
            RollingStockImportTarget[] matches;
            if (references.Length == 1)
            {
                var differences = Differences(source, references[0], includeFavorites);
                // A single reference hit is still refused as a conflict unless protocol and
                // address agree or both sides carry an mfx identity; e.g. source "mfx:12" with
                // protocol mfx against a target bound over mfx merges even after an address
                // change.
                var protectedMatch = !IdentityMatches(source, references[0]) && !HasStableMfxIdentity(source, references[0]);
                candidates.Add(new RollingStockImportCandidate(source,
                    protectedMatch ? "conflict" : differences.Count == 0 ? "matched" : "changed",
                    protectedMatch ? "skip" : "merge", references[0].Locomotive.Id, references, differences, false));
                continue;
            }

            // Several targets sharing one reference cannot be resolved, so the source is skipped
            // and the reason names the reference field.
            if (references.Length > 1)
            {
                candidates.Add(new RollingStockImportCandidate(source, "ambiguous", "skip", null, references,
                    new[] { "external-reference" }, false));
                continue;
            }

            // Reached only when no target carries the reference; pairs by decoder protocol plus
            // address.
            matches = targets.Where(target => IdentityMatches(source, target)).ToArray();
            if (matches.Length == 1)
            {
                var differences = Differences(source, matches[0], includeFavorites);
                candidates.Add(new RollingStockImportCandidate(source,
                    differences.Count == 0 ? "matched" : "changed", "merge",
                    matches[0].Locomotive.Id, matches, differences, false));
                continue;
            }

            if (matches.Length > 1)
            {
                candidates.Add(new RollingStockImportCandidate(source, "ambiguous", "skip", null, matches,
                    new[] { "protocol-address" }, false));
                continue;
            }

            // Last stage compares names after Normalize, so "BR 218 " and "br  218" coincide; zero
            // hits make the source new.
            var names = targets.Where(target => Normalize(target.Locomotive.Data.Name) == Normalize(source.Name)).ToArray();
            if (names.Length == 1)
            {
                var differences = Differences(source, names[0], includeFavorites);
                candidates.Add(new RollingStockImportCandidate(source,
                    differences.Count == 0 ? "matched" : "changed",
                    "merge", names[0].Locomotive.Id, names, differences, false));
            }
            else if (names.Length > 1)
            {
                candidates.Add(new RollingStockImportCandidate(source, "ambiguous", "skip", null, names,
                    new[] { "name" }, false));
            }
            else
            {
                candidates.Add(new RollingStockImportCandidate(source, "new", "new", null,
                    Array.Empty<RollingStockImportTarget>(), Array.Empty<string>(), false));
            }
        }

        var sourceReferences = sources.Select(source => source.ExternalReference).ToHashSet(StringComparer.Ordinal);
        // Targets holding a non-empty reference that no source supplied are reported as missing
        // from the source; targets without a reference never appear here.
        foreach (var target in targets.Where(target =>
        {
            var reference = ExternalReference(target);
            return reference is not null && reference.Length > 0 &&
                !sourceReferences.Contains(reference);
        }))
        {
            // A target without a decoder gets an unknown-protocol placeholder with no address, so
            // the synthesized source takes the binding address instead.
            var decoder = target.Decoder ?? new DecoderData("", "", DecoderProtocol.Unknown, null, null, "");
            var source = new RollingStockImportSource(ExternalReference(target)!, target.Locomotive.Data.Name,
                decoder.Address ?? target.Binding?.Address, RollingStockValues.Key(decoder.Protocol),
                decoder.SpeedSteps, target.Locomotive.Data.Favorite, target.Locomotive.Data.LocomotiveType,
                Array.Empty<RollingStockImportFunction>());
            candidates.Add(new RollingStockImportCandidate(source, "skipped", "skip", target.Locomotive.Id,
                new[] { target }, new[] { "external-object-missing" }, true));
        }

        // False sorts before true, so source candidates come first and missing ones last; within
        // each group by name ignoring case, then by reference ordinally.
        return candidates.OrderBy(item => item.MissingFromSource).ThenBy(item => item.Source.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Source.ExternalReference, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Needs a source address, a target decoder with the same address, and a non-unknown source
    /// protocol equal, ignoring case, to the target protocol key; a null target decoder fails the
    /// address test before its protocol is read.
    /// </summary>
    private static bool IdentityMatches(RollingStockImportSource source, RollingStockImportTarget target) =>
        source.Address is int address && target.Decoder?.Address == address && !source.Protocol.Equals("unknown", StringComparison.OrdinalIgnoreCase) &&
        RollingStockValues.Key(target.Decoder.Protocol).Equals(source.Protocol, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only when the source protocol is mfx, its reference starts with "mfx:", and the
    /// target's binding also uses mfx; a target without a binding fails.
    /// </summary>
    private static bool HasStableMfxIdentity(RollingStockImportSource source, RollingStockImportTarget target) =>
        source.Protocol.Equals("mfx", StringComparison.OrdinalIgnoreCase) &&
        source.ExternalReference.StartsWith("mfx:", StringComparison.OrdinalIgnoreCase) &&
        (target.Binding?.Protocol.Equals("mfx", StringComparison.OrdinalIgnoreCase) ?? false);

    private static string? ExternalReference(RollingStockImportTarget target) =>
        target.ImportExternalReference ?? target.Binding?.ExternalReference;

    /// <summary>
    /// Yields the names of fields where source and target disagree; an empty list makes the caller
    /// report matched instead of changed.
    /// </summary>
    private static IReadOnlyList<string> Differences(RollingStockImportSource source, RollingStockImportTarget target, bool includeFavorites)
    {
        var values = new List<string>();
        // Name is always compared, exactly and case-sensitively, whatever Details maps.
        if (!source.Name.Equals(target.Locomotive.Data.Name, StringComparison.Ordinal)) values.Add("name");

        // A null Details means every field is mapped, so protocol, address, speed steps, favorite
        // and locomotive type are all compared; with Details only mapped fields are.
        var allDetails = source.Details is null;
        // A missing target decoder counts as protocol unknown, so an unknown source protocol then
        // shows no difference.
        if (allDetails || source.Details!.Maps("decoder-protocol")) if (!source.Protocol.Equals(target.Decoder is null ? "unknown" : RollingStockValues.Key(target.Decoder.Protocol), StringComparison.OrdinalIgnoreCase)) values.Add("protocol");
        if (allDetails || source.Details!.Maps("decoder-address")) if (source.Address != target.Decoder?.Address) values.Add("address");
        if (allDetails || source.Details!.Maps("speed-steps")) if (source.SpeedSteps != target.Decoder?.SpeedSteps) values.Add("speed-steps");
        var details = source.Details;
        // Favorite is ignored entirely when includeFavorites is false.
        if (includeFavorites && (allDetails || details!.Maps("favorite")) && source.Favorite != target.Locomotive.Data.Favorite) values.Add("favorite");
        if ((allDetails || source.Details!.Maps("locomotive-type")) && source.LocomotiveType != target.Locomotive.Data.LocomotiveType) values.Add("locomotive-type");
        // Descriptive fields are compared only for sources with Details, and only where mapped.
        if (details is not null)
        {
            if (details.Maps("short-name") && details.ShortName != target.Locomotive.Data.ShortName) values.Add("short-name");
            if (details.Maps("manufacturer") && details.Manufacturer != target.Locomotive.Data.Manufacturer) values.Add("manufacturer");
            if (details.Maps("model") && details.Model != target.Locomotive.Data.Model) values.Add("model");
            if (details.Maps("railway-company") && details.RailwayCompany != target.Locomotive.Data.RailwayCompany) values.Add("railway-company");
            if (details.Maps("road-number") && details.RoadNumber != target.Locomotive.Data.RoadNumber) values.Add("road-number");
            if (details.Maps("description") && details.Description != target.Locomotive.Data.Description) values.Add("description");
            if (details.Maps("length-mm") && details.LengthMm != target.Locomotive.Data.LengthMm) values.Add("length-mm");
            if (details.Maps("scale") && details.Scale != target.Locomotive.Data.Scale) values.Add("scale");
            if (details.Maps("active") && details.Active != target.Locomotive.Data.Active) values.Add("active");
            if (details.Maps("sort-order") && details.SortOrder != target.Locomotive.Data.SortOrder) values.Add("sort-order");
        }
        // ToDictionary throws if the target holds two functions with the same number.
        var functions = target.Functions.ToDictionary(value => value.Data.FunctionNumber);
        // Only source functions are checked: an extra target function does not count, but a
        // missing or differently moded source function does.
        if (source.Functions.Any(function => !functions.TryGetValue(function.Number, out var value) || value.Data.Mode != function.Mode)) values.Add("functions");
        return values.Distinct(StringComparer.Ordinal).ToArray();
    }

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Whitespace();
    /// <summary>
    /// Trims, collapses each whitespace run to one space and upper-cases invariantly, e.g. "  br
    /// 218 " becomes "BR 218".
    /// </summary>
    private static string Normalize(string value) => Whitespace().Replace(value.Trim(), " ").ToUpperInvariant();
}

/// <summary>Maintains rolling stock libraries without exposing mutable setups.</summary>
public sealed class RollingStockLibraryService(IRollingStockLibraryRepository repository, ContentMutation mutations,
    ActiveSetupService active, TimeProvider clock, ILogger<RollingStockLibraryService> logger)
{
    public Task<IReadOnlyList<LibraryOverview>> ListAsync(CancellationToken ct) => repository.ListAsync(ct);
    /// <summary>
    /// Turns a missing library into ContentException.Missing, which SaveAsync and DeleteAsync rely
    /// on for unknown ids.
    /// </summary>
    public async Task<LibraryOverview> GetAsync(Guid id, CancellationToken ct) => await repository.GetAsync(id, ct) ?? throw ContentException.Missing();

    public Task<LibraryOverview> SaveAsync(Guid? id, string name, string? slug, string? description,
        CancellationToken ct) => mutations.RunAsync(async () =>
        {
            // Slug uniqueness excludes the library's own id; a new library passes Guid.Empty.
            var metadata = await ContentMetadataResolver.ResolveAsync(name, slug, description,
                value => repository.SlugExistsAsync(value, id ?? Guid.Empty, ct));
            // Loaded first so an update of an unknown id fails and the creation time and setup
            // count carry over.
            var previous = id is null ? null : await GetAsync(id.Value, ct);
            var now = clock.GetUtcNow();
            // New libraries get a time-ordered version 7 GUID; updates keep their id and original
            // creation time.
            var library = new RollingStockLibrary(id ?? Guid.CreateVersion7(), metadata,
                previous?.Library.CreatedAtUtc ?? now, now);
            await repository.SaveAsync(library, id is null, ct);
            if (id is null) logger.LogInformation("RollingStockLibrary created: {LibraryId}", library.Id);
            var setup = active.Snapshot.Setup;
            // If the active setup uses this library, its reference is refreshed with the new name
            // and slug so the running setup shows current metadata.
            if (setup is not null && setup.RollingStockLibrary.Id == library.Id) await active.RefreshMetadataAsync(setup with { RollingStockLibrary = new ContentReference(library.Id, metadata.Name, metadata.Slug) });
            // A new library has no previous overview, so its setup count is zero.
            return new LibraryOverview(library, previous?.SetupCount ?? 0);
        }, ct, true);

    public Task DeleteAsync(Guid id, CancellationToken ct) => mutations.RunAsync(async () =>
    {
        // Libraries used by any setup cannot be deleted; an unknown id fails with Missing before
        // this check.
        if ((await GetAsync(id, ct)).SetupCount > 0) throw ContentException.Referenced();
        await repository.DeleteAsync(id, ct);
        logger.LogInformation("RollingStockLibrary deleted: {LibraryId}", id);
    }, ct);
}
