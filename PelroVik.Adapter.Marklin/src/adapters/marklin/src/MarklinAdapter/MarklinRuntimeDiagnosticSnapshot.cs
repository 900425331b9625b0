/*
 * Immutable counts from the adapter runtime, read for the periodic diagnostics log.
 */
namespace PelroVik.Adapter.Marklin;

public sealed record MarklinRuntimeDiagnosticSnapshot(int KnownLocomotives, int MfxBindings, int KnownAccessories, int FeedbackContacts);
