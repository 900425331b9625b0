/*
 * Describes one catalog accessory by id, code, search name, frame, variants, style, area and
 * function list.
 */
namespace PelroVik.Contracts;

public sealed record AccessoryCatalogDto(
    Guid Id,
    string Code,
    string SearchName,
    string Frame,
    string Variant2,
    string Variant3,
    string Variant4,
    string Style,
    string Area,
    IReadOnlyList<string> Functions);
