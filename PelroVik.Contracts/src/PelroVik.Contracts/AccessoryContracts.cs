/*
 * Records that carry accessory data as JSON: two request shapes, one for an accessory and one for
 * a route of an accessory, and a response shape that repeats the accessory fields and adds fields
 * such as CreatedAt, ModifiedAt, IsEnabled and IdentityProvenance. Fields marked JsonIgnore are
 * never read from or written to the payload and have to be set in code.
 */
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Binding is optional here, while AccessoryDto declares its Binding as non-nullable.
/// </summary>
public sealed record AccessoryRequest(
    [property: JsonIgnore] Guid AccessoryId,
    Guid? CatalogEntryId,
    int Address,
    int SecondaryAddress,
    int ConfigurationIndex,
    string DecoderType,
    string ControlMode,
    string DecoderCapability,
    string IdentityState,
    bool IdentityLocked,
    bool UsesSecondaryAddress,
    bool MultiAspectActuator,
    string Name,
    string? Description,
    Guid? DefaultRouteId,
    string Actor,
    DigitalSystemBindingRequest? Binding,
    [property: JsonIgnore] DateTimeOffset? UpdatedAt = null);

/// <summary>
/// AccessoryId is serialized and links the route to its accessory, while RouteId stays out of the
/// JSON.
/// </summary>
public sealed record AccessoryRouteRequest(
    [property: JsonIgnore] Guid RouteId,
    Guid AccessoryId,
    string Name,
    int SortOrder,
    int TargetState,
    int ActivationDurationMs,
    double? TargetSpeed,
    string InformationState,
    bool CommandLocked,
    string Actor,
    [property: JsonIgnore] DateTimeOffset? UpdatedAt = null);

public sealed record AccessoryDto(
    Guid AccessoryId,
    Guid? CatalogEntryId,
    int Address,
    int SecondaryAddress,
    int ConfigurationIndex,
    string DecoderType,
    string ControlMode,
    string DecoderCapability,
    string IdentityState,
    string IdentityProvenance,
    bool IdentityLocked,
    bool UsesSecondaryAddress,
    bool MultiAspectActuator,
    string Name,
    string? Description,
    Guid? DefaultRouteId,
    DateTimeOffset CreatedAt,
    DateTimeOffset ModifiedAt,
    bool IsEnabled,
    DigitalSystemBindingDto Binding);
