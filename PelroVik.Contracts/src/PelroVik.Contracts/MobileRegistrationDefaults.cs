/*
 * Holds an optional server URL and profile name for mobile registration, and both are null when
 * omitted.
 */
namespace PelroVik.Contracts;

public sealed record MobileRegistrationDefaults(string? ServerUrl = null, string? ProfileName = null);
