/*
 * Holds the locomotive database search result and the control records. The control snapshot lists
 * track plans, locomotives and digital-system state, and each runtime update changes one
 * locomotive by id.
 */
namespace PelroVik.Contracts;

public sealed record LocomotiveDatabaseSearchDto(IReadOnlyList<MediaDto> Faces, int DispoConcerned, int DispoTotal, int YearMinimum, int YearMaximum, int RtoConcerned, int RtoTotal, int PowerMinimum, int PowerMaximum, int RailwayCount, int TypeCount, IReadOnlyList<MediaDto> RailwayImages, int SeriesCount, IReadOnlyList<MediaDto> SeriesImages, IReadOnlyList<MediaDto> LocomotiveTypes, int WheelMaximum);

public sealed record ControlSnapshot(string Version, IReadOnlyList<TrackPlanDto> TrackPlans, string? ActiveSetupKey, IReadOnlyList<LocomotiveDto> Locomotives, DigitalSystemRuntimeState DigitalSystem, bool AccessoryInputsEnabled)
{
    /// <summary>
    /// Get-only with an initializer and no constructor parameter, so it always reads false and is
    /// never filled from JSON.
    /// </summary>
    public bool AccessoryInputsSpecified { get; } = false;
}

/// <summary>
/// Each nullable value is null when it is omitted. The five Specified properties below are fixed at
/// false, just like AccessoryInputsSpecified.
/// </summary>
public sealed record LocomotiveRuntimeUpdate(Guid LocId, double? Speed, int? Direction, bool? StandstillActive, double? FunctionValue, int? FunctionIndex)
{
    public bool SpeedSpecified { get; } = false;

    public bool DirectionSpecified { get; } = false;

    public bool StandstillActiveSpecified { get; } = false;

    public bool FunctionValueSpecified { get; } = false;

    public bool FunctionIndexSpecified { get; } = false;
}
