/*
 * Records for digital-system bindings: a locomotive binds to a protocol and address, and an
 * accessory maps each named state to the output commands that set it.
 */
namespace PelroVik.Contracts;

public sealed record LocomotiveDigitalBindingRequest(string Protocol, int Address, int? SpeedSteps = null, string? ExternalReference = null);
public sealed record LocomotiveDigitalBindingDto(Guid LocomotiveId, Guid DigitalSystemId, string Protocol, int Address, int? SpeedSteps, string? ExternalReference = null);

public sealed record DigitalOutputCommandDto(int Address, bool Closed, bool Active = true);
public sealed record AccessoryStateDigitalMappingDto(string State, IReadOnlyList<DigitalOutputCommandDto> OutputCommands);
/// <summary>
/// Protocol defaults to "dcc" when a request leaves it out.
/// </summary>
public sealed record AccessoryDigitalBindingRequest(
    IReadOnlyList<AccessoryStateDigitalMappingDto> StateMappings,
    string? ExternalReference = null,
    string Protocol = "dcc");
