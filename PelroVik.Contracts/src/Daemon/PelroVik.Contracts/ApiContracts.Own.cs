namespace PelroVik.Contracts;

/// <summary>
/// Per-entry outcome of a dry run. Decoder indices refer to the submitted entry
/// array. A rejection is retained here so the request itself remains readable.
/// </summary>
public sealed record RollingStockImportValidationDto(
    int EntryIndex,
    string Kind,
    string? Identifier,
    string Action,
    string? Reason);

/// <summary>
/// One profile's precise dry-run liveness retained by the public HTTP host until Apply.
/// It is the same JACK identity consumed by RailwayFileRuntimeServices.ConfigureJackProfile.
/// </summary>
public sealed record RollingStockFileCompositionLiveProfileDto(string ProfileIdentity);
