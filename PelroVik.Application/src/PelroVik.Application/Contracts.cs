/*
 * Records that carry a paged, filtered locomotive listing request and its results; the query
 * validates its own paging and filter values.
 */
using System;
using System.Collections.Generic;
using PelroVik.Domain;
namespace PelroVik.Application;
/// <summary>
/// Validate throws when Page is outside 1 to 1,000,000, PageSize is outside 1 to 100, or
/// LocomotiveType is not a defined enum value; otherwise it returns a copy with Search run through
/// RollingStockValues.Text with a limit of 120.
/// </summary>
public sealed record LocomotiveQuery(bool? Favorite=null,bool? Active=null,Guid? CollectionId=null,string? Search=null,LocomotiveType? LocomotiveType=null,int Page=1,int PageSize=24)
{public LocomotiveQuery Validate(){if(Page<1||Page>1_000_000||PageSize<1||PageSize>100||LocomotiveType is not null && !Enum.IsDefined(LocomotiveType.Value))throw new ContentValidationException("Invalid pagination or locomotive type.");return this with{Search=RollingStockValues.Text(Search,"Search",120,false)};}}
public sealed record LocomotiveSummary(Locomotive Locomotive,string DecoderProtocol,int? DecoderAddress,Guid? PrimaryImageId,int? DecoderSpeedSteps=null);
public sealed record LocomotivePage(IReadOnlyList<LocomotiveSummary> Items,int Total,int LibraryTotal,int FavoriteCount,int Page,int PageSize);
public sealed record CollectionOverview(LocomotiveCollection Collection,int MemberCount);
