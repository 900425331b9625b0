/*
 * Immutable record that wraps a FunctionRequest with ids, an optional icon URL and timestamps.
 */
namespace PelroVik.Contracts;

public sealed record class FunctionDto(
    Guid Id,
    Guid LocomotiveId,
    FunctionRequest Data,
    string? IconUrl,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
