/*
 * Declares the request that names an accessory route and lists its targets.
 */
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record AccessoryRouteRequest(
    string Name,
    IReadOnlyList<AccessoryRouteTargetRequest> Targets);
