/*
 * Defines the records for a rolling-stock import: single function entries and optional details
 * with default values. Maps returns false when MappedFields is null.
 */
using PelroVik.Domain;

namespace PelroVik.Application;

public sealed record RollingStockImportFunction(int Number, string SourceDescription, string Name, string IconKey, FunctionMode Mode);

public sealed record RollingStockImportDetails(
    string ShortName = "",
    string Manufacturer = "",
    string Model = "",
    string RailwayCompany = "",
    string RoadNumber = "",
    string Description = "",
    int? LengthMm = null,
    string Scale = "unknown",
    bool Active = true,
    int SortOrder = 0,
    IReadOnlySet<string>? MappedFields = null)
{
    public bool Maps(string field) => MappedFields?.Contains(field) == true;
}
