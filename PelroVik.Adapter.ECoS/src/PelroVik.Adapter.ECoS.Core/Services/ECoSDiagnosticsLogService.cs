/*
 * Writes one summary log line every 30 seconds. It combines the connection state, the counters in
 * the shared diagnostics, and counts taken from the live session when one exists.
 */
namespace PelroVik.Adapter.ECoS;

using PelroVik.Protocol.ECoS;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

public sealed class ECoSDiagnosticsLogService(
    ECoSConnectionService connection,
    ECoSDiagnostics diagnostics,
    IOptions<ECoSOptions> options,
    ILogger<ECoSDiagnosticsLogService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        // The do-while logs once at startup before waiting for the first tick; the loop ends when
        // stopping cancels the wait.
        do
        {
            // Read once, so every field in a line comes from the same session even if a reconnect
            // replaces it meanwhile.
            var session = connection.Current;
            // Without a session, versions show as "-" and session counts as 0, while the
            // diagnostics counters still report totals.
            logger.LogInformation("ECoS diagnostics host={Host} port={Port} state={State} protocol={Protocol} application={Application} hardware={Hardware} commands={Commands} replies={Replies} events={Events} errors={Errors} views={Views} controls={Controls} locomotives={Locomotives} accessories={Accessories} feedbackModules={FeedbackModules} devices={Devices} reconnects={Reconnects} conflicts={Conflicts} imports={Imports}", options.Value.Host, options.Value.Port, connection.State, session?.DeviceInformation.ProtocolVersion ?? "-", session?.DeviceInformation.ApplicationVersion ?? "-", session?.DeviceInformation.HardwareVersion ?? "-", diagnostics.Commands, diagnostics.Replies, diagnostics.Events, diagnostics.Errors, session?.ViewSubscriptions.Count ?? 0, session?.Controls.ControlledObjects.Count ?? 0, session?.Locomotives.Count ?? 0, session?.Accessories.Count ?? 0, session?.FeedbackModules.Count ?? 0, session?.Devices.Count ?? 0, diagnostics.Reconnects, diagnostics.ControlConflicts, diagnostics.Imports);
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
