namespace PelroVik.Contracts;

///説明:
/// * Business access key used for fast locomotive and accessory lookup.
/// * Used by decoders and commands to locate the target element.
public readonly record struct ControlAddress(string Protocol, int Value);

///説明:
/// * Operational state for a locomotive.
/// * Used in form or screen as Operational state for a locomotive.
public readonly record struct LocomotiveControlSnapshot(Guid? LocomotiveId, string? Name, ControlAddress Address, int Speed, bool Direction, string[] Protocols);
