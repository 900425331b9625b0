namespace PelroVik.Contracts;

/// <summary>
/// The group's OperatorName joins its Conditions. Requests accept any read-only list; the returned
/// DTOs use arrays.
/// </summary>
public sealed record FilterGroupRequest(
    Guid? Id,
    string OperatorName,
    IReadOnlyList<FilterConditionRequest> Conditions);

public sealed record FilterConditionRequest(
    string FieldCode,
    string OperatorName,
    string? FirstValue,
    string? SecondValue);

public sealed record FilterFieldValueDto(string Value, string DisplayName);

/// <summary>
/// Values lists the selectable choices for the field, each with its own display name.
/// </summary>
public sealed record FilterConditionDto(
    Guid Id,
    string FieldCode,
    string OperatorName,
    string? FirstValue,
    string? SecondValue,
    FilterFieldValueDto[] Values);

public sealed record FilterGroupDto(
    Guid Id,
    string OperatorName,
    FilterConditionDto[] Conditions);

public sealed record MonitorTelegram(
    double Brutto,
    double Netto,
    double TargetSpeed,
    double Setpoint,
    double Limit,
    double Loss,
    double RouteMaximumTotal,
    double RouteMaximumRemaining,
    double Acceleration,
    bool Braking,
    bool StandardMaximum,
    bool HighSpeed,
    bool Address,
    int AddressValue,
    byte OwnLocoFailure,
    int TractionMagnitude,
    int TractionReverseBit);
