/*
 * Request for extended digital system settings; only the central maximum speed and turnout
 * interval may be null.
 */
namespace PelroVik.Contracts;

public sealed record DigitalSystemExtensionRequest(
    int ControlMode,
    int? CentralMaximumSpeed,
    string AddressPreprocessing,
    bool LoconetSlotMode,
    bool SimulatorFeedbackEnabled,
    TurnoutCommandIntervalRequest? TurnoutCommandInterval);
