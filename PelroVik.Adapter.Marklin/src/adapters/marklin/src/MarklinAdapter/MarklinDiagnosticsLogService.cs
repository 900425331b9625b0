/*
 * Every 30 seconds, writes one structured log line that combines the connection state, the
 * configured endpoints, counters from the CAN diagnostics and counts from the adapter runtime. The
 * session is read once per tick. With no session the participant count is 0, the station type is
 * null and the firmware is empty. The loop runs until the stopping token cancels the timer wait.
 */
using PelroVik.Protocol.MarklinCan;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroVik.Adapter.Marklin;

/// <summary>Bounded operational summary. The raw CAN monitor and optional capture remain the
/// detailed record; log messages deliberately carry structured aggregates, not periodic raw frames.</summary>
public sealed class MarklinDiagnosticsLogService(
    MarklinCanDiagnostics diagnostics, MarklinConnectionService connection, MarklinAdapterRuntime runtime,
    IOptions<MarklinOptions> options, ILogger<MarklinDiagnosticsLogService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first summary is logged 30 seconds after start, not immediately.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // Read once, so every field in one log line describes the same session even if the
            // connection swaps it meanwhile.
            var session = connection.Current;
            var runtimeSnapshot = runtime.DiagnosticSnapshot();
            var snapshot = diagnostics.Snapshot(session?.Participants.Count ?? 0, runtimeSnapshot.KnownLocomotives, runtimeSnapshot.KnownAccessories);
            logger.LogInformation("Märklin CAN {State}: station={Host}:{TxPort} type={StationType} firmware={Firmware} transport=UDP bind={Bind}:{RxPort} TX={Tx} RX={Rx} invalid={Invalid} timeouts={Timeouts} collisions={Collisions} participants={Participants} ping={LastFrame} locomotives={Locomotives} mfx={Mfx} accessories={Accessories} feedback={Feedback} S88={S88} streams={Streams} unknown={Unknown}",
                connection.State, options.Value.Host, options.Value.SendPort, session?.StationCapabilities.Variant,
                session is null ? "" : HighestVersion(session.Participants), options.Value.LocalBindAddress, options.Value.ReceivePort,
                snapshot.FramesTransmitted, snapshot.FramesReceived, snapshot.InvalidFrames,
                snapshot.Timeouts, snapshot.HashCollisions, snapshot.KnownParticipants, snapshot.LastFrameUtc,
                snapshot.KnownLocomotives, runtimeSnapshot.MfxBindings, snapshot.KnownAccessories, runtimeSnapshot.FeedbackContacts,
                snapshot.S88Events, snapshot.ConfigStreams, snapshot.UnknownCommands);
        }
    }
    /// <summary>
    /// Compares versions as (Major, Minor) tuples, so 4.2 beats 3.10 because the majors differ.
    /// With 3.10 and 3.9, minor 10 wins. An empty list gives an empty string.
    /// </summary>
    private static string HighestVersion(IReadOnlyList<MarklinCanParticipant> participants)
        => participants.Count == 0 ? "" : participants.MaxBy(value => (value.SoftwareVersion.Major, value.SoftwareVersion.Minor))!.SoftwareVersion.ToString();
}
