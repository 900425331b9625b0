/*
 * Requests which transfer fields apply to one model area.
 */
namespace PelroVik.Contracts;

public sealed record RollingStockTransferDefinitionRequest(
    Guid ModelAreaId,
    IReadOnlyList<Guid> FieldIds);
