/*
 * Enums for runtime updates, control commands and their results. No member has an explicit value,
 * so each number is its declaration position.
 */
namespace PelroVik.Contracts
{
    /// <summary>
    /// Inserting or reordering members changes the numeric values of the members after them.
    /// </summary>
    public enum RuntimeUpdateKind
    {
        SpeedRequested,
        SpeedChanged,
        DirectionRequested,
        DirectionChanged,
        FunctionChanged,
        ThrottleLockChanged,
        DirectionLockChanged,
        ConsistChanged
    }

    public enum ControlCommandKind
    {
        SetSpeed,
        SetDirection,
        SetFunction,
        LockThrottle,
        UnlockThrottle,
        LockDirection,
        UnlockDirection,
        TakeOver,
        Notch,
        AddConsist,
        RemoveConsist
    }

    public enum ControlCommandResultKind
    {
        Accepted,
        LockConflict,
        TakenOver,
        Released,
        ConsistChanged
    }
}
