/*
 * Immutable request records for creating a track plan, filtering listings and commissioning a
 * locomotive. Record equality compares their list and array members by reference.
 */
namespace PelroVik.Contracts;

/// <summary>
/// Omitted layout arguments default to a 754 by 354 canvas, grid size 2 and grid squares of 25.
/// </summary>
public sealed record TrackPlanRequest(
    string Name,
    string? Description,
    string? TrackPlanData,
    byte[]? ImageBytes,
    int CanvasWidth = 754,
    int CanvasHeight = 354,
    int GridSize = 2,
    int GridSquareSize = 25);

/// <summary>
/// Only Search must be passed. Every other criterion defaults to null, and the list and selection
/// filters below are set through object initializers.
/// </summary>
public sealed record ListingFilter(
    string? Search,
    bool? CommissionedOnly = null,
    string? Description = null,
    string? AddressRange = null,
    string? Protocol = null,
    string? LocomotiveType = null,
    string? LocomotiveClass = null,
    string? FunctionName = null,
    bool? Searchable = null,
    string? SortBy = null,
    string? SortDirection = null)

{
    public IReadOnlyList<string>? Manufacturers { get; init; }
    public IReadOnlyList<string>? Categories { get; init; }
    public IReadOnlyList<int>? Addresses { get; init; }
    public IReadOnlyList<Guid>? TrackPanelIds { get; init; }
    public Guid? SelectedTrackPanelId { get; init; }
    public IReadOnlyList<string>? GridAddressKeys { get; init; }
    public string? SelectedGridAddressKey { get; init; }
    public string? ConfirmExternalReference { get; init; }
    public int? MinimumFunctionCount { get; init; }
    public int? MaximumFunctionCount { get; init; }
}

/// <summary>
/// Both the track panel and the grid address key may be null.
/// </summary>
public sealed record CommissionLocomotiveRequest(string ExternalReference, Guid? TrackPanelId, string? GridAddressKey);
