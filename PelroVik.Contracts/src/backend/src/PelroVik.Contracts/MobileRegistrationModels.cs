/*
 * Holds default grid columns, grid rows and consist slots for mobile registration.
 */
namespace PelroVik.Contracts;

public sealed record MobileRegistrationDefaults(int GridColumns, int GridRows, int ConsistSlots);
