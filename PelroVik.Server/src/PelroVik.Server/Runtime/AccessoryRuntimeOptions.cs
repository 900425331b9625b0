/*
 * Timing settings, in milliseconds, for commands, sync retries and route steps.
 */
namespace PelroVik.Server.Runtime;
public sealed class AccessoryRuntimeOptions{public int CommandTimeoutMs{get;set;}=5000;public int SyncRetryMs{get;set;}=5000;public int RouteInterCommandDelayMs{get;set;}=50;}
