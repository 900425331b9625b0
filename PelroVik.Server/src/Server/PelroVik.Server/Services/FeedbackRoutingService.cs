/*
 * Every 200 ms, rebuilds the feedback source list whenever the active setup's revision or the
 * content mutation revision changes. Only the setup's enabled systems that hold the Feedback role
 * become sources, and the list is handed to the feedback runtime registry.
 */
using PelroVik.Application;
using PelroVik.Domain;
using PelroVik.Server.Runtime;

namespace PelroVik.Server.Services;

public sealed class FeedbackRoutingService(
    IActiveSetupContext active,
    ContentMutation mutations,
    IDigitalSystemRepository systems,
    FeedbackRuntimeRegistry runtime,
    ILogger<FeedbackRoutingService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // -1 matches no real revision, so the first initialized tick always loads.
        long setupRevision = -1, mutationRevision = -1;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
        do
        {
            // Inside do-while, continue jumps to the timer wait, so skipped ticks still pause 200
            // ms.
            if (!active.IsInitialized) continue;
            var snapshot = active.Snapshot;
            var mutation = mutations.Revision;
            if (setupRevision == snapshot.Revision && mutationRevision == mutation) continue;
            try
            {
                // With no resolved setup, the empty list clears all feedback sources.
                IReadOnlyList<FeedbackSourceConfiguration> configuration = [];
                if (snapshot.Setup is { } resolved)
                {
                    var assignments = await systems.ListSetupSystemsAsync(resolved.Setup.Id, stoppingToken);
                    configuration = assignments.Where(assignment => assignment.DigitalSystem.Enabled && assignment.Roles.HasFlag(DigitalSystemRole.Feedback))
                        .Select(assignment => new FeedbackSourceConfiguration(assignment.SystemIndex, assignment.DigitalSystem.AdapterId, assignment.DigitalSystem.Metadata.Name))
                        .ToArray();
                }
                runtime.Configure(configuration, snapshot.Revision);
                // Revisions are stored only after a successful Configure, so a failed reload is
                // retried on the next tick.
                setupRevision = snapshot.Revision;
                mutationRevision = mutation;
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning("Feedback routing reload failed ({ErrorType})", exception.GetType().Name);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
