/*
 * Records describing a named transfer definition: format, optional delimiter and sheet name,
 * header flag, and column-to-field mappings.
 */
namespace PelroVik.Contracts;

public sealed record RollingStockTransferMappingDto(int SourceIndex, string SourceColumn, string Field);

public sealed record RollingStockTransferDefinitionRequest(
    string Name,
    string Format,
    string? Delimiter,
    bool HasHeader,
    string? SheetName,
    IReadOnlyList<RollingStockTransferMappingDto> Mappings);
