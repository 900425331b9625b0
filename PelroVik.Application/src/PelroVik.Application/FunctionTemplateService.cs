/*
 * Manages function templates and copies them onto locomotives. Listing and lookup go straight to
 * the repository. Save, delete and apply run inside ContentMutation.RunAsync, and each checks the
 * caller's expected revision against the stored one first. Applying copies the chosen template
 * functions, in one language, as new locomotive functions that replace the locomotive's existing
 * set.
 */
using PelroVik.Domain;

namespace PelroVik.Application;

/// <summary>Manages reusable function templates and applies them as per-locomotive copies.</summary>
public sealed class FunctionTemplateService
{
    private readonly IRollingStockRepository _repository;
    private readonly ContentMutation _mutations;
    private readonly TimeProvider _clock;

    public FunctionTemplateService(IRollingStockRepository repository, ContentMutation mutations, TimeProvider clock)
    { _repository = repository; _mutations = mutations; _clock = clock; }

    public Task<IReadOnlyList<FunctionTemplate>> ListAsync(CancellationToken ct) => _repository.ListTemplatesAsync(ct);

    public async Task<FunctionTemplate> GetAsync(Guid id, CancellationToken ct) =>
        (await ListAsync(ct)).SingleOrDefault(template => template.Id == id) ?? throw ContentException.Missing();

    public Task<FunctionTemplate> SaveAsync(Guid? id, Guid? expectedRevision, FunctionTemplateData data, CancellationToken ct) =>
        _mutations.RunAsync(async () =>
        {
            data = data.Validate();
            // A null id means create. Otherwise the template must already exist, or GetAsync
            // throws ContentException.Missing.
            var current = id is null ? null : await GetAsync(id.Value, ct);
            // The revision check runs only on update, so a create ignores expectedRevision.
            if (current is not null) RequireRevision(current, expectedRevision);
            var now = _clock.GetUtcNow();
            // Every save issues a new revision Guid, which makes any revision a client read
            // earlier stale. The creation time is carried over from the stored template.
            var template = new FunctionTemplate(id ?? Guid.CreateVersion7(), Guid.NewGuid(), data, current?.CreatedAtUtc ?? now, now);
            // The flag passed here tells the repository whether this is an insert.
            await _repository.SaveTemplateAsync(template, current is null, ct);
            return template;
        }, ct);

    public Task DeleteAsync(Guid id, Guid expectedRevision, CancellationToken ct) =>
        _mutations.RunAsync(async () => { RequireRevision(await GetAsync(id, ct), expectedRevision); await _repository.DeleteTemplateAsync(id, ct); }, ct);

    public Task<IReadOnlyList<LocomotiveFunction>> ApplyAsync(
        Guid locomotiveId, Guid templateId, Guid expectedRevision, string language, CancellationToken ct,
        IReadOnlyList<int>? functionNumbers = null) =>
        _mutations.RunAsync(async () =>
        {
            if (language is not ("de" or "en")) throw new ContentValidationException("Language must be de or en.");
            var template = await GetAsync(templateId, ct);
            RequireRevision(template, expectedRevision);
            var data = template.Data.Validate();
            // A null list selects every function. The set lets the next check catch duplicates:
            // for [3, 3] the set has 1 entry but the list has 2.
            var selected = functionNumbers?.ToHashSet();
            if (selected is not null && (selected.Count == 0 || selected.Count != functionNumbers!.Count ||
                selected.Any(number => data.Functions.All(f => f.FunctionNumber != number))))
                throw new ContentValidationException("Select at least one function from the template, without duplicates.");
            // The locomotive's library id is stamped onto every copy.
            var locomotive = (await _repository.GetAsync(locomotiveId, ct) ?? throw ContentException.Missing()).Locomotive;
            var now = _clock.GetUtcNow();
            IReadOnlyList<LocomotiveFunction> copies = data.Functions.Where(f => selected is null || selected.Contains(f.FunctionNumber)).Select(f =>
                new LocomotiveFunction(Guid.CreateVersion7(), locomotiveId, locomotive.RollingStockLibraryId, f.Copy(language), now, now)).ToArray();
            // This replaces the locomotive's functions rather than adding to them.
            await _repository.ReplaceFunctionsAsync(locomotiveId, copies, ct);
            return copies;
        }, ct);

    private static void RequireRevision(FunctionTemplate template, Guid? expected)
    {
        // A null expected revision never matches a loaded template, so it always fails here.
        if (expected != template.Revision)
            throw new ContentException(409, "template_changed", "The template changed. Reload the preview before continuing.");
    }
}
