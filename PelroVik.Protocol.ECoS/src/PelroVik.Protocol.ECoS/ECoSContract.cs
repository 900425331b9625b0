/*
 * Declares the shared vocabulary of the ECoS protocol layer: message kinds, command priorities,
 * monitor direction, fixed object IDs, system states, the byte transport contract, and two
 * exceptions for failed or replaced commands.
 */
namespace PelroVik.Protocol.ECoS;

public enum ECoSMessageKind
{
    Reply,
    Event
}

public enum ECoSCommandPriority
{
    Critical,
    High,
    Normal,
    Coalescable,
    Low
}

public enum ECoSMonitorDirection { Tx, Rx }

public static class ECoSObjectIds
{
    public const ushort System = 1;
    public const ushort LocomotiveManager = 10;
    public const ushort AccessoryManager = 11;
    public const ushort DeviceManager = 20;
    public const ushort FeedbackManager = 26;
}

public enum ECoSSystemState
{
    TrackPowerOn,
    TrackPowerOff,
    Shutdown,
    Unknown
}

public interface IECoSTransport : IAsyncDisposable
{
    bool IsConnected { get; }

    ValueTask ConnectAsync(CancellationToken cancellationToken);
    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken);
    ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken);
    ValueTask DisconnectAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Uses the reply's error description as the exception message and keeps the whole reply, so
/// callers can still read its error code and data.
/// </summary>
public sealed class ECoSCommandException(ECoSReply reply) : Exception(reply.Error.Description)
{
    public ECoSReply Reply { get; } = reply;
}

/// <summary>
/// Deriving from OperationCanceledException lets handlers that catch cancellation also catch a
/// superseded command.
/// </summary>
public sealed class ECoSCommandSupersededException()
    : OperationCanceledException("The queued ECoS command was superseded by a newer value.");
