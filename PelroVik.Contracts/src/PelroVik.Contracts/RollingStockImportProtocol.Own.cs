/*
 * Records for a rolling stock transfer diagnostic with optional named parameters, and for a
 * decision on one parsed file entry.
 */
namespace PelroVik.Contracts;

public sealed record RollingStockTransferDiagnosticDto(
    string Severity,
    string MessageType,
    IReadOnlyDictionary<string, string?>? Parameters);

public sealed record RollingStockFileDecisionRequest(
    string ParsableId,
    int OccurrenceIndex,
    string DisplayName,
    string StateCode,
    IReadOnlyDictionary<string, string> SourceBindings,
    string Action,
    string? ResolutionJson);
