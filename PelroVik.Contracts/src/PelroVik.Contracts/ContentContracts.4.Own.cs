/*
 * Diagnostic snapshot of one feedback module: raw and previous input masks, poll latency and
 * address-check outcomes.
 */
namespace PelroVik.Contracts;

public sealed record FeedbackModuleDiagnosticsSnapshot(
    Guid ModuleId,
    int ModuleAddress,
    string Status,
    ulong RawMask,
    ulong? PreviousRawMask,
    double? PollLatencyMs,
    int? ConfiguredAddress,
    int? ConfigIndex,
    int? ObservedAddress,
    bool? ReadSucceeded,
    bool? AddressMatched,
    bool? TargetRerouted,
    int SameStateReads);
