/*
 * An adapter descriptor record and the interface a hosted client runtime uses to start, drive and
 * stop a client-owned adapter session.
 */
namespace PelroVik.Contracts;

public record AdapterDescriptor(AdapterCapabilities Capabilities);

/// <summary>Client-owned adapter session used by the hosted client runtime.</summary>
public interface IClientAdapterSession : IAsyncDisposable
{
    string? Name { get; }
    bool Connected { get; }
    bool TrackPowerOn { get; }
    ControlSnapshot CurrentSnapshot { get; }
    /// <summary>
    /// Each operation reports its outcome as a ControlCommandResult and takes an optional
    /// cancellation token.
    /// </summary>
    Task<ControlCommandResult> StartAsync(CancellationToken cancellationToken = default);
    Task<ControlCommandResult> ControlAsync(ControlCommandRequest request, CancellationToken cancellationToken = default);
    Task<ControlCommandResult> StopTrackSignalAsync(CancellationToken cancellationToken = default);
}
