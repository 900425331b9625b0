/*
 * Binds one accessory to one digital system through per-state mappings, with the protocol
 * defaulting to "dcc".
 */
namespace PelroVik.Contracts;

public sealed record AccessoryDigitalBindingDto(
    Guid AccessoryId,
    Guid DigitalSystemId,
    IReadOnlyList<AccessoryStateDigitalMappingDto> StateMappings,
    string? ExternalReference = null,
    string Protocol = "dcc");
