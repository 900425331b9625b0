/*
 * Immutable binding of a module reference and port, compared by value as a record.
 */
namespace PelroVik.Domain;

public sealed record TrackFeedbackBinding(
    string ModuleReference,
    int Port,
    bool Inverted = false,
    int SystemIndex = 1,
    string Addressing = "native");
