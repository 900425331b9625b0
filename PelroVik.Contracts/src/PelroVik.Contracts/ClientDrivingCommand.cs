/*
 * A timestamped driving operation from a client, with optional locomotive, speed, direction and
 * function values that default to null.
 */
namespace PelroVik.Contracts;

public sealed record ClientDrivingCommand(
    string Operation,
    DateTimeOffset TimestampUtc,
    Guid? LocomotiveId = null,
    string? LocomotiveName = null,
    double? Speed = null,
    string? Direction = null,
    int? FunctionNumber = null,
    bool? FunctionOn = null);
