/*
 * One locomotive control command; every field after the two IDs is optional and defaults to null.
 */
namespace PelroVik.Contracts;

public sealed record ControlCommandRequest(
    Guid CommandId,
    Guid LocomotiveId,
    double? Speed = null,
    string? Direction = null,
    int? FunctionNumber = null,
    bool? On = null,
    Guid? ContextId = null,
    DateTimeOffset? TimestampUtc = null);
