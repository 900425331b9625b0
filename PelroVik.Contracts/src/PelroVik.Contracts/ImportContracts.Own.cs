/*
 * Records for previewing and applying function-field changes during a rolling stock import. Each
 * preview row and applied result is keyed by a start index and counts the functions affected.
 */
namespace PelroVik.Contracts;

public sealed record RollingStockImportPositionPreviewRow(int StartIndex, int FunctionsAffected, IReadOnlyList<string> Names);

public sealed record RollingStockImportFunctionFieldPreview(string Field, string Label, bool FirstProductOnly, string? FirstProductValue, IReadOnlyList<string> DistinctValues, IReadOnlyList<RollingStockImportPositionPreviewRow> PositionPreview);

public sealed record RollingStockImportAppliedPosition(int StartIndex, int FunctionsAffected, int RenamedCount, int CategorySetCount, IReadOnlyList<int> AssignedFunctionKeys, IReadOnlyList<int> WarningFunctionKeys);
