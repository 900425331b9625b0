/*
 * Records for a rolling stock import job, its apply result, and a transfer definition that maps
 * source CSV or spreadsheet columns onto import fields. Validate returns a normalized copy or
 * throws ContentValidationException, so callers should keep the returned value.
 */
namespace PelroVik.Application;

public sealed record RollingStockImportJob(Guid Id, Guid? DigitalSystemId, Guid RollingStockLibraryId, DateTimeOffset CreatedAtUtc, IReadOnlyList<RollingStockImportDecision> Decisions, Guid? TransferDefinitionId = null, string SourceKind = "digital-system", string SourceName = "");
public sealed record RollingStockImportApplyResult(Guid JobId, int Imported, int Merged, int Skipped, IReadOnlyList<Guid> LocomotiveIds, DateTimeOffset CompletedAtUtc);
public sealed record RollingStockTransferMapping(int SourceIndex, string SourceColumn, string Field);

public sealed record RollingStockTransferDefinition(
    Guid Id,
    string Name,
    string Format,
    string Delimiter,
    bool HasHeader,
    string? SheetName,
    IReadOnlyList<RollingStockTransferMapping> Mappings,
    bool IsBuiltIn,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc)
{
    public RollingStockTransferDefinition Validate()
    {
        var name = Domain.RollingStockValues.Text(Name, nameof(Name), 120);
        var format = Format.Trim().ToLowerInvariant();
        if (format is not ("csv" or "xls" or "xlsx")) throw new Domain.ContentValidationException("Format must be csv, xls or xlsx.");
        // Formats other than CSV ignore the supplied delimiter and get a comma, so an xlsx
        // definition given a tab is stored with ",".
        var delimiter = format == "csv" ? Delimiter : ",";
        if (delimiter is not ("," or ";" or "\t" or "|")) throw new Domain.ContentValidationException("Invalid CSV delimiter.");
        var sheet = string.IsNullOrWhiteSpace(SheetName)
            ? null : Domain.RollingStockValues.Text(SheetName, nameof(SheetName), 120, false);
        // There cannot be more mappings than known fields, because each field may be used only
        // once.
        if (Mappings is null || Mappings.Count == 0 || Mappings.Count > RollingStockTransferFields.All.Count)
            throw new Domain.ContentValidationException("Select at least one import field.");
        var validated = Mappings
            .Select(value => value with
            {
                SourceColumn = Domain.RollingStockValues.Text(value.SourceColumn, nameof(value.SourceColumn), 120),
                Field = value.Field.Trim().ToLowerInvariant()
            })
            .ToArray();
        // Fields are trimmed and lowercased before this check, so "Name " counts as "name". Each
        // index must be 0 to 1023 and each field known, with no repeated index or field. Exactly
        // one mapping must target "name", so two mappings on index 3 fail.
        if (validated.Any(value => value.SourceIndex is < 0 or > 1023 || !RollingStockTransferFields.Keys.Contains(value.Field))
            || validated.Select(value => value.SourceIndex).Distinct().Count() != validated.Length
            || validated.Select(value => value.Field).Distinct(StringComparer.Ordinal).Count() != validated.Length
            || validated.Count(value => value.Field == "name") != 1)
            throw new Domain.ContentValidationException("Mappings require unique columns and fields including Name.");
        // The copy keeps Id, IsBuiltIn and both timestamps unchanged.
        return this with { Name = name, Format = format, Delimiter = delimiter, SheetName = sheet, Mappings = validated };
    }
}
