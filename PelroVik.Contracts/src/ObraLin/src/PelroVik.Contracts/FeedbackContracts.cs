/*
 * Describes one feedback hardware interface: its network address and connection phase, module
 * identity, last activity, and the locomotives, accessories and occupied block ids it reports.
 */
namespace PelroVik.Contracts;

public sealed record FeedbackControlSnapshot(
    Guid HardwareInterfaceId,
    string HardwareIdentifier,
    string NetworkAddress,
    int? NetworkPort,
    bool Configured,
    bool Connected,
    string ConnectionPhase,
    string ModuleSerial,
    string ModuleHardwareKey,
    string? ModuleHardwareKeySource,
    DateTimeOffset LastActivityTimestamp,
    IReadOnlyList<LocomotiveRuntimeUpdate> Locomotives,
    IReadOnlyList<AccessoryControlSnapshot> Accessories,
    IReadOnlyList<string> OccupiedBlockIds);
