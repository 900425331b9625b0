/*
 * A catalog change: what happened to the entity with the given id.
 */
namespace PelroVik.Contracts;

public enum CatalogChangeKind
{
    Created,
    Updated,
    Deleted
}

public sealed record CatalogChange(CatalogChangeKind Kind, Guid Id);
