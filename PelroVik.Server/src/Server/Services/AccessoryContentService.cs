/*
 * Polls every 200 ms and rebuilds the accessory runtime's configuration whenever the active setup
 * revision or the content mutation revision differs from the last pair it applied. The rebuild
 * runs inside the mutation store's consistent read. It loads the enabled accessory-control digital
 * system, the accessories and routes of the setup's track plan, and a digital binding for each
 * accessory. It then hands everything to the runtime registry in one call.
 */
using System.Linq;
using PelroVik.Application;
using PelroVik.Domain;
using PelroVik.Server.Runtime;

namespace PelroVik.Server.Services;

/// <summary>Reloads the compiled accessory roster only when setup or content changes.</summary>
public sealed class AccessoryContentService(
    IActiveSetupContext active, ContentMutation mutations, IAccessoryRepository repository,
    IDigitalSystemRepository systems, AccessoryRuntimeRegistry runtime, ILogger<AccessoryContentService> logger)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // -1 marks that nothing has been applied yet.
        var setupRevision = -1L;
        var contentRevision = -1L;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
        do
        {
            // Inside a do-while, continue jumps to the timer wait, so skipped passes still pause
            // for the next tick.
            if (!active.IsInitialized) continue;
            var snapshot = active.Snapshot;
            var mutation = mutations.Revision;
            if (setupRevision == snapshot.Revision && contentRevision == mutation) continue;

            try
            {
                await mutations.ReadConsistentAsync(async () =>
                {
                    // If the setup or content changed between the read above and entering the
                    // consistent read, this attempt is abandoned. The stored revisions stay
                    // unchanged, so the next tick retries.
                    if (mutations.Revision != mutation || active.Snapshot != snapshot) return false;
                    var content = Array.Empty<PelroVik.Contracts.AccessoryDto>();
                    var routes = Array.Empty<PelroVik.Contracts.AccessoryRouteDto>();
                    Guid? adapterId = null;
                    Guid? digitalSystemId = null;
                    // Fallback interval used when there is no track plan or no accessory-control
                    // system.
                    var turnoutCommandIntervalMs = 100;
                    var bindings = new Dictionary<Guid, PelroVik.Contracts.AccessoryDigitalBindingDto>();
                    // Without a setup or track plan, the runtime is still configured with an empty
                    // roster, no routes and no adapter.
                    if (snapshot.Setup is { TrackPlan: { } plan } setup)
                    {
                        // SingleOrDefault throws when more than one enabled system has the
                        // accessory-control role. The exception is caught below and logged, and no
                        // configuration is applied.
                        var binding = (await systems.ListSetupSystemsAsync(setup.Setup.Id, stoppingToken))
                            .SingleOrDefault(value => value.DigitalSystem.Enabled
                                && value.Roles.HasFlag(DigitalSystemRole.AccessoryControl));
                        adapterId = binding?.DigitalSystem.AdapterId;
                        digitalSystemId = binding?.DigitalSystem.Id;
                        turnoutCommandIntervalMs = binding?.DigitalSystem.TurnoutCommandIntervalMs ?? 100;
                        content = (await repository.ListAsync(plan.Id, stoppingToken))
                            .Select(AccessoryEndpoints.ToDto).ToArray();
                        routes = (await repository.ListRoutesAsync(plan.Id, stoppingToken))
                            .Select(AccessoryEndpoints.ToDto).ToArray();
                        if (binding is not null) foreach (var accessory in content)
                        {
                            // Inline state mappings on the accessory take precedence over a stored
                            // binding. Accessories with neither get no binding entry.
                            if (accessory.Data.StateMappings is { } inline)
                                bindings[accessory.Id] = new(accessory.Id, binding.DigitalSystem.Id, inline, null, "dcc");
                            else if (await systems.GetAccessoryBindingAsync(accessory.Id, binding.DigitalSystem.Id, stoppingToken) is { } value)
                                bindings[accessory.Id] = DigitalSystemEndpoints.ToDto(value);
                        }
                    }

                    // Checked again because the awaits above may have overlapped a change.
                    if (mutations.Revision != mutation || active.Snapshot != snapshot) return false;
                    runtime.Configure(ContentMapping.ToDto(snapshot), content, routes, adapterId, bindings,
                        turnoutCommandIntervalMs, digitalSystemId);
                    // Revisions are recorded only after Configure succeeds, so a failed reload is
                    // retried on the next tick.
                    setupRevision = snapshot.Revision;
                    contentRevision = mutation;
                    return true;
                }, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                // Other failures are logged and the loop keeps polling.
                logger.LogWarning("Accessory roster reload failed ({ErrorType})", exception.GetType().Name);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
