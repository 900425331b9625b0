/*
 * Records for user profiles, login and sessions, plus track panel drawing settings and the
 * requests that save panels and place elements.
 */
using System;

namespace PelroVik.Contracts;

public record UserDto(
    Guid Id,
    string Name,
    string? Email,
    bool Admin,
    bool Remote,
    uint MaximumSpeedPercent,
    uint DeltaSpeed,
    bool SettingsDropDownActivated,
    bool IconsEnabled,
    bool TooltipsEnabled);

public record LoginUserDto(Guid Id, string Name, string? Email);
/// <summary>
/// Remote and SettingsDropDownActivated default to null, so callers can leave them unset next to
/// the profile's own non-nullable values.
/// </summary>
public record UserRequest(UserDto Profile, string? Password, bool? Remote = null, bool? SettingsDropDownActivated = null);
public record UserLoginRequest(Guid Id, string Password);
public record UserSessionDto(Guid Id, string Name, bool Admin, string Token);

/// <summary>
/// The defaults give a 1400 by 1000 canvas with a 50-unit grid, which is 28 by 20 cells.
/// </summary>
public record TrackPanelDrawingDto(
    int Width = 1400,
    int Height = 1000,
    double GridSize = 50,
    bool SnapToGrid = true,
    int ModelWidthDecimetres = 13030,
    int ModelHeightDecimetres = 10160);

public record SaveTrackPanelRequest(Guid Id, string Name, string JsonPayload, TrackPanelDrawingDto? Drawing = null, bool Startup = false);
public record TrackElementRequest(string Kind, int X, int Y, int Z, int Variant, TrackElementOrientation Orientation, string? Name = null);
