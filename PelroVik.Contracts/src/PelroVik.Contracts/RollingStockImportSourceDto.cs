/*
 * Holds one imported entry: its name, favorite flag and functions, plus an optional reference,
 * address, protocol, speed steps and type.
 */
namespace PelroVik.Contracts;

public sealed record RollingStockImportSourceDto(
    string? ExternalReference,
    string Name,
    int? Address,
    string? Protocol,
    int? SpeedSteps,
    bool Favorite,
    string? LocomotiveType,
    IReadOnlyList<RollingStockImportFunctionDto> Functions,
    IReadOnlyDictionary<string, string?>? Details = null);
