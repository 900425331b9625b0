/*
 * Immutable records hold locomotive, function, accessory and RailCom values, and compare equal
 * when all their fields match. Locomotives and accessories carry extra settings as read-only lists
 * of ECoSOption.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace PelroVik.Protocol.ECoS;
public sealed record ECoSLocomotiveFunction (
    int Number,
    string? Description,
    bool Momentary,
    bool Exists,
    bool State);

/// <summary>
/// SnifferAddress and LocomotiveType may be null, so readers must check them before use.
/// </summary>
public sealed record ECoSLocomotive (
    ushort ObjectId,
    string Name,
    int Address,
    string Protocol,
    string Profile,
    int? SnifferAddress,
    bool Favorite,
    int SpeedIndicator,
    int Speed,
    int SpeedStep,
    bool Reverse,
    IReadOnlyList<ECoSLocomotiveFunction> Functions,
    string? LocomotiveType,
    IReadOnlyList<ECoSOption> AdditionalOptions);

/// <summary>
/// Name1 to Name3, Symbol and Duration are nullable and may be absent.
/// </summary>
public sealed record ECoSAccessory (
    ushort ObjectId,
    int State,
    int Address,
    IReadOnlyList<string> ExtendedAddresses,
    string Protocol,
    string? Name1,
    string? Name2,
    string? Name3,
    int? Symbol,
    string Mode,
    int? Duration,
    IReadOnlyList<ECoSOption> AdditionalOptions);

public sealed record ECoSRailCom (int Port, int Address, string Direction);
