/*
 * Immutable records describing accessory routes as a list of steps, each giving an accessory, a
 * target state and a sequence number, plus catalog entries listing a type's allowed states.
 */
namespace PelroVik.Contracts;

public sealed record AccessoryRouteStepDto(
    Guid Id,
    Guid AccessoryId,
    string TargetState,
    int Sequence);

/// <summary>
/// Callers that omit the last two arguments get Toggleable true and ButtonColor null.
/// </summary>
public sealed record AccessoryRouteDto(
    Guid Id,
    Guid TrackPlanId,
    string Name,
    string Description,
    int SortOrder,
    IReadOnlyList<AccessoryRouteStepDto> Commands,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    bool Toggleable = true,
    string? ButtonColor = null);

public sealed record AccessoryCatalogDto(
    string Type,
    string? TurnoutType,
    IReadOnlyList<string> AllowedStates);
