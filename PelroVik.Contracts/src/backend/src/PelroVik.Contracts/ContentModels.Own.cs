/*
 * Enums and a mapping record naming which HTTP methods and paths belong to each API service.
 */
namespace PelroVik.Contracts;

public enum ApiCapabilityState
{
    Available,
    Unavailable
}

public enum ApiServiceCode
{
    LocomotiveCatalog,
    LocomotiveActivation,
    FeedbackControl
}

public enum ApiHttpMethod
{
    Get,
    Post,
    Patch,
    Delete
}

public sealed record ApiServiceMapping(
    ApiServiceCode Service,
    IReadOnlyList<ApiHttpMethod> Methods,
    IReadOnlyList<string> Paths);
