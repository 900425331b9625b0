/*
 * Reports the server healthy only when initialization is marked complete and the database
 * readiness check returns Ready; any other combination yields Unhealthy with one fixed message.
 */
using PelroVik.Application;
using PelroVik.Server.Runtime;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace PelroVik.Server.Services;
public sealed class ReadinessHealthCheck(IDatabaseReadiness database,ServerInitialization initialization) : IHealthCheck
{ public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context,CancellationToken cancellationToken=default)
 { var db=await database.CheckAsync(cancellationToken); return initialization.IsInitialized&&db.Ready?HealthCheckResult.Healthy():HealthCheckResult.Unhealthy("Server initialization or database migrations are not ready."); } }
