/*
 * Links a setup to one digital system, its roles and index (default 1).
 */
namespace PelroVik.Contracts;

public sealed record SetupDigitalSystemDto(Guid SetupId, DigitalSystemDto DigitalSystem, IReadOnlyList<string> Roles, int SystemIndex = 1);
