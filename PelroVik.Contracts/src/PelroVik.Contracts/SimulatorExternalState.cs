namespace PelroVik.Contracts;

/// <summary>
/// Partial runtime state that the simulator can report back to PelroVik.
/// Null fields mean "no change" from the simulator's perspective.
/// </summary>
public sealed record SimulatorExternalState(
    double? Speed = null,
    string? Direction = null,
    Dictionary<int, bool>? Functions = null,
    bool? EmergencyStopped = null);
