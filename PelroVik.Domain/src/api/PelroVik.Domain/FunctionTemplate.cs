/*
 * Validates a function template's text fields, optional source link and function list, and returns
 * a normalized copy rather than changing the original. The stored template wraps that data with an
 * id, a revision and timestamps.
 */
using System.Linq;

namespace PelroVik.Domain;

public sealed record FunctionTemplateData(string Name, string NameEn, string Manufacturer, string Description, string DescriptionEn, string SourceUrl, IReadOnlyList<TemplateFunctionData> Functions) {
  public FunctionTemplateData Validate() {
    if (Functions is null || Functions.Count is < 1 or > 256 || Functions.Any(f => f is null)) throw new ContentValidationException("A template requires 1..256 functions.");
    // Each function is validated first, then sorted by SortOrder. FunctionNumber breaks ties, so
    // the stored order is deterministic.
    var functions = Functions.Select(f => f.Validate()).OrderBy(f => f.SortOrder).ThenBy(f => f.FunctionNumber).ToArray();
    // Uniqueness is checked on the validated functions. Two functions numbered 3 fail even if
    // their sort orders differ.
    if (functions.Select(f => f.FunctionNumber).Distinct().Count() != functions.Length) throw new ContentValidationException("Template function numbers must be unique.");
    var source = RollingStockValues.Text(SourceUrl, nameof(SourceUrl), 500);
    if (source.Length > 0) { if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0) throw new ContentValidationException("SourceUrl must be an HTTPS URL."); }
    // Only Name must be non-empty; every other text may be blank after trimming.
    return this with { Name = RollingStockValues.Text(Name, nameof(Name), 120, true), NameEn = RollingStockValues.Text(NameEn, nameof(NameEn), 120), Manufacturer = RollingStockValues.Text(Manufacturer, nameof(Manufacturer), 120), Description = RollingStockValues.Text(Description, nameof(Description), 2000), DescriptionEn = RollingStockValues.Text(DescriptionEn, nameof(DescriptionEn), 2000), SourceUrl = source, Functions = functions };
  }
}

public sealed record FunctionTemplate(Guid Id, Guid Revision, FunctionTemplateData Data, DateTimeOffset CreatedAtUtc, DateTimeOffset UpdatedAtUtc);
