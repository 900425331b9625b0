/*
 * Returns the transfer fields for a model area, whether a global default is used, and field
 * definitions with their assigned areas.
 */
namespace PelroVik.Contracts;

public sealed record RollingStockTransferDefinitionDto(
    Guid ModelAreaId,
    Guid? KindId,
    IReadOnlyList<Guid> FieldIds,
    bool UsesGlobalDefault);

public sealed record RollingStockTransferFieldDto(
    Guid Id,
    string Name,
    string? Description,
    int Ordinal,
    IReadOnlyList<Guid> AssignedModelAreaIds);
