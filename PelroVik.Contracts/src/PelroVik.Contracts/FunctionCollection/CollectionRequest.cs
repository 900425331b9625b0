/*
 * Settable collection fields, where Name and Description default to empty strings and SortOrder to
 * zero.
 */
namespace PelroVik.Contracts;

public record class CollectionRequest
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int SortOrder { get; set; }
}
