/*
 * Every 30 seconds, logs one line with the configured host and port, the current session's
 * hardware, firmware and broadcast flags, the connection state and the protocol diagnostics
 * counters.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelroVik.Protocol.Z21;
namespace PelroVik.Adapter.Z21;

public sealed class Z21DiagnosticsLogService(
    Z21ConnectionService connection, PelroVik.Protocol.Z21.Z21Diagnostics diagnostics, IOptions<Z21Options> options,
    ILogger<Z21DiagnosticsLogService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        // The do-while logs once at startup before the first tick; cancelling the stopping token
        // makes WaitForNextTickAsync throw, which ends the loop.
        do
        {
            // Read once per pass; when no session is current, its hardware, firmware and flags
            // fields log as "-".
            var session = connection.Current;
            logger.LogInformation(
                "Z21 diagnostics host={Host} port={Port} hardware={Hardware} firmware={Firmware} state={State} tx={Tx} rx={Rx} invalid={Invalid} xor={Xor} unknown={Unknown} flags={Flags} locos={Locos} accessories={Accessories} rbus={RBus} railcom={RailCom} loconet={LocoNet} can={Can} lastResponse={LastResponse} reconnects={Reconnects}",
                options.Value.Host, options.Value.Port, session?.HardwareInfo.HardwareType.ToString() ?? "-",
                session?.Firmware.ToString() ?? "-", connection.State, diagnostics.PacketsTransmitted,
                diagnostics.PacketsReceived, diagnostics.InvalidPackets, diagnostics.XorErrors, diagnostics.UnknownPackets,
                session?.BroadcastFlags.ToString() ?? "-", diagnostics.KnownLocomotives, diagnostics.KnownAccessories,
                diagnostics.RBusEvents, diagnostics.RailComEvents, diagnostics.LocoNetFrames,
                diagnostics.CanDetectorEvents, diagnostics.LastResponse, diagnostics.Reconnects);
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
