namespace PelroVik.Contracts;

/// <summary>
/// The set of locomotives assigned to a throttle context, plus the active view mode.
/// </summary>
/// <param name="View">
/// "multi" — collapsed multi-loco panel (default)  
/// "single" — single expanded throttle for the focused loco
/// </param>
/// <param name="FocusedId">
/// The loco shown expanded when View = "single".
/// </param>
public sealed record ThrottleWorkspaceData(
    Guid[] LocomotiveIds,
    string View = "multi",
    Guid? FocusedId = null);
