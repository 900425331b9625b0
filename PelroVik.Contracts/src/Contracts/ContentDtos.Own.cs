/*
 * String constants for sponsoring levels, a generic paged result and a locomotive image search
 * result.
 */
namespace PelroVik.Contracts;

public static class SponsoringLevels
{
    public const string None = "";

    public const string Supporter = "supporter";

    public const string Donor = "donor";

    public const string Sponsor = "sponsor";

    public const string Patron = "patron";
}

/// <summary>
/// The paging numbers are stored as given; nothing here checks them against Items.
/// </summary>
public record ContentDto<TItem>(IReadOnlyList<TItem> Items, int Page, int PageSize, int TotalCount);

public record LocomotiveDatabaseImageSearchDto(
    bool Found,
    bool Searched,
    int StartIndex,
    string? Message,
    IReadOnlyList<LocomotiveDatabaseImageDto> Images);
