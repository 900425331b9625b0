/*
 * Records for track libraries, track plans and panels, and setups that bind a library revision to
 * track panels, wirings and digital systems. Activating a setup carries an explicit approval flag
 * for track-plan changes. The active-setup response wraps a nullable setup.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record LibraryDto(
    Guid Id,
    string Name,
    string? Description,
    int RevisionNumber,
    DateTime PublishedAt,
    bool IsActive);

public sealed record TrackPlanDto(string Filename, string Title, string Description);

/// <summary>
/// BaseGridSize is a double in both the panel DTO and its request.
/// </summary>
public sealed record TrackPanelDto(
    Guid Id,
    string Filename,
    string? Description,
    double BaseGridSize);

public sealed record TrackPanelRequest(
    string Filename,
    string? Description,
    double BaseGridSize);

public sealed record SetupDto(
    Guid Id,
    string Filename,
    string? Description,
    Guid LibraryId,
    string LibraryName,
    int LibraryRevision,
    bool IsActive,
    DateTime CreatedAt,
    DateTime? ActivatedAt,
    SetupTrackPanelDto[] TrackPanels,
    WiringDto[] Wirings,
    SetupDigitalSystemDto[] DigitalSystems);

public sealed record SetupRequest(
    string Filename,
    string? Description,
    Guid LibraryId,
    SetupTrackPanelRequest[] TrackPanels,
    WiringRequest[] Wirings,
    SetupDigitalSystemRequest[] DigitalSystems);

public sealed record ActivateSetupRequest(
    bool ApproveTrackPlanChanges);

public sealed record ActiveSetupResponse(SetupDto? Setup);
