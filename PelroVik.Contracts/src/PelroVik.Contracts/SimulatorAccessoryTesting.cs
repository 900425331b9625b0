/*
 * Records carry a simulator accessory state string and a failure mode that defaults to "fail".
 */
namespace PelroVik.Contracts;

public sealed record SimulatorAccessoryState(string State);

public sealed record SimulatorAccessoryFailure(string Mode = "fail");
