/*
 * Records for setups, track panels, track plans and libraries. TrackPlanDto and SetupDto derive
 * from summary records, passing their shared fields to the base constructor, so a full record can
 * stand where a summary is expected.
 */
namespace PelroVik.Contracts;

public sealed record TrackPanelDto(
    Guid Id,
    string Name,
    string CanvasJson,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// ElementCount is the one field added on top of TrackPlanSummaryDto.
/// </summary>
public sealed record TrackPlanDto(
    Guid Id,
    string Name,
    TrackPlanState State,
    int LayoutAddress,
    int ElementCount) : TrackPlanSummaryDto(Id, Name, State, LayoutAddress);

public record TrackPlanSummaryDto(
    Guid Id,
    string Name,
    TrackPlanState State,
    int LayoutAddress);

/// <summary>
/// DigitalSystems and TrackPlan default to null, so a setup can be built with panels only.
/// </summary>
public sealed record SetupDto(
    Guid Id,
    string Name,
    SetupState State,
    IReadOnlyList<TrackPanelDto> TrackPanels,
    IReadOnlyList<SetupDigitalSystemDto>? DigitalSystems = null,
    TrackPlanDto? TrackPlan = null) : SetupSummaryDto(Id, Name, State);

public record SetupSummaryDto(
    Guid Id,
    string Name,
    SetupState State);

/// <summary>
/// Setup is nullable, so the response can say that no setup is active.
/// </summary>
public sealed record ActiveSetupResponse(SetupDto? Setup);

public sealed record LibraryDto(
    Guid Id,
    string Name,
    string? Description,
    string Filename,
    IReadOnlyList<TrackPanelDto> TrackPanels,
    TrackPlanDto? TrackPlan,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
