/*
 * Wraps each REST request under /api, except the monitor's own endpoints, and writes one monitor
 * entry once the rest of the pipeline finishes. On success it records the response status code. A
 * ContentException records its status and code, a validation exception records "400 validation",
 * and any other exception records its type name. Exceptions are rethrown after recording;
 * cancellation is neither caught nor recorded. Only the query string is kept as payload.
 */
using PelroVik.Application;

namespace PelroVik.Server.Monitoring;

/// <summary>Records REST requests (method, path, status) in the communication monitor; bodies are not recorded.</summary>
public sealed class MonitorHttpMiddleware(RequestDelegate next, CommunicationMonitor monitor)
{
    public const string SystemId = "http";
    public const string SystemName = "REST API";

    public async Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path;
        // The monitor's own polling would otherwise fill the monitor.
        if (!path.StartsWithSegments("/api") || path.StartsWithSegments("/api/v1/monitor"))
        {
            await next(context);
            return;
        }

        var operation = $"{context.Request.Method} {path}";
        // The payload is null when there is no query string; the value includes the leading "?".
        var payload = context.Request.QueryString.HasValue ? context.Request.QueryString.Value : null;
        try
        {
            await next(context);
            // Recorded after next returns so the final status code is known. For example, a
            // request answered with 404 records "404". The trace identifier correlates the entry
            // with the request.
            monitor.Record(SystemId, SystemName, "HTTP", "in", operation, context.TraceIdentifier, context.Response.StatusCode.ToString(System.Globalization.CultureInfo.InvariantCulture), payload);
        }
        catch (ContentException exception)
        {
            monitor.Record(SystemId, SystemName, "HTTP", "in", operation, context.TraceIdentifier, $"{exception.Status} {exception.Code}", payload);
            throw;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Validation failures are recorded as "400 validation" here even though their status
            // is set further down the pipeline.
            monitor.Record(SystemId, SystemName, "HTTP", "in", operation, context.TraceIdentifier, exception is PelroVik.Domain.ContentValidationException ? "400 validation" : "error: " + exception.GetType().Name, payload);
            throw;
        }
    }
}
