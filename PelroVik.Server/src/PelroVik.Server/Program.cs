/*
 * Configures and runs the server host, or, when started with --healthcheck, only probes the local
 * readiness endpoint and exits with 0 or 1. In server mode configuration can be extended by an
 * external JSON file, and then services, validated options, authentication, rate limiting,
 * SignalR, gRPC, health checks and CORS are registered. Several singletons are registered once and
 * then exposed again as hosted services or interfaces through factory lambdas, so each consumer
 * shares one instance. The request pipeline is assembled in a fixed middleware order before
 * endpoints, the control hub and the gRPC service are mapped, and RunAsync then blocks until
 * shutdown.
 */
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Infrastructure.MariaDb;
using PelroVik.Server.Backup;
using PelroVik.Server.Media;
using PelroVik.Server.Monitoring;
using PelroVik.Server.Runtime;
using PelroVik.Server.Services;
using PelroVik.Server.Sponsoring;
using PelroVik.Server.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using System.Threading.RateLimiting;

public class Program
{
    /// <summary>
    /// Blocks on the async entry point so the integer it produces becomes the process exit code.
    /// </summary>
    private static int Main(string[] args) => MainAsync(args).GetAwaiter().GetResult();

    /// <summary>
    /// Scans arguments left to right and returns the first configuration path found, in either the
    /// two-token or the joined form; a trailing --config with no value after it is skipped and the
    /// scan goes on. Relative paths resolve against the current working directory, so --config
    /// app.json run from C:\srv yields C:\srv\app.json; null means neither form appeared.
    /// </summary>
    internal static string? ResolveConfigurationFile(string[] arguments)
    {
        for (var index = 0; index < arguments.Length; index++)
        {
            if (arguments[index] == "--config" && index + 1 < arguments.Length)
                return Path.GetFullPath(arguments[index + 1]);
            if (arguments[index].StartsWith("--config=", StringComparison.Ordinal))
                return Path.GetFullPath(arguments[index]["--config=".Length..]);
        }
        return null;
    }

    private static async Task<int> MainAsync(string[] args)
    {
        // Health-check mode returns before any host is built, so the probe process binds no
        // listeners and starts no services; only a success status code gives exit code 0.
        if (args.Contains("--healthcheck", StringComparer.Ordinal))
        {
            // Readiness probe against the local HTTP listener.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            // A timeout of the 4-second client surfaces as TaskCanceledException and a refused
            // connection as HttpRequestException; both become exit code 1 rather than an unhandled
            // exception.
            try
            {
                using var response = await http.GetAsync("http://localhost:8081/health/ready");
                return response.IsSuccessStatusCode ? 0 : 1;
            }
            catch (HttpRequestException) { return 1; }
            catch (TaskCanceledException) { return 1; }
        }

        var builder = WebApplication.CreateBuilder(args);
        var externalConfiguration = ResolveConfigurationFile(args);
        if (externalConfiguration is not null)
        {
            // Sources added later win, so the external file overrides the default appsettings
            // files, and environment variables and command-line arguments are appended again so
            // they still take precedence over it. optional: false makes a missing file abort
            // startup.
            builder.Configuration
                .AddJsonFile(externalConfiguration, optional: false, reloadOnChange: true)
                .AddEnvironmentVariables()
                .AddCommandLine(args);
        }
        // Removes the default providers so log output goes only to the JSON console formatter.
        builder.Logging.ClearProviders();
        builder.Logging.AddJsonConsole();
        // Takes effect only when the Windows service manager launches the process; otherwise the
        // host runs as an ordinary console process.
        builder.Services.AddWindowsService(options => options.ServiceName = "PelroVik.Server");
        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.Configure<MobileRegistrationOptions>(builder.Configuration.GetSection("MobileRegistration"));
        builder.Services.Configure<SponsoringOptions>(builder.Configuration.GetSection("Sponsoring"));
        builder.Services.AddSingleton<PelroVik.Application.ISponsoringLicenseRepository, MariaDbSponsoringLicenseRepository>();
        builder.Services.AddSingleton<SponsoringService>();
        // Resolving the existing singleton makes the hosted service the very instance other
        // services inject; AddHostedService<SponsoringService>() would create a separate second
        // instance. BackupService and AccessoryRouteRuntimeService use the same pattern.
        builder.Services.AddHostedService(services => services.GetRequiredService<SponsoringService>());
        builder.Services.AddSingleton<PelroVik.Application.IUserRepository, MariaDbUserRepository>();
        builder.Services.AddSingleton<PelroVik.Server.Users.UserService>();
        builder.Services.AddSingleton<IPasswordHasher<PelroVik.Domain.WebUser>, PasswordHasher<PelroVik.Domain.WebUser>>();
        // Sets the PBKDF2 iteration count PasswordHasher uses when producing new hashes.
        builder.Services.Configure<PasswordHasherOptions>(options => options.IterationCount = 210000);
        // Makes ObraLinUser the default scheme, so UseAuthentication runs UserAuthentication for
        // every request.
        builder.Services.AddAuthentication("ObraLinUser")
            .AddScheme<AuthenticationSchemeOptions, UserAuthentication>("ObraLinUser", _ => { });
        builder.Services.AddAuthorization();
        builder.Services.AddRateLimiter(options =>
        {
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // Each client IP gets its own fixed one-minute window of 15 permits with no queue: the
            // 16th request from one address within the same window is rejected at once with 429.
            // Connections without a remote address all share the single "local" partition.
            options.AddPolicy("user-login", context => RateLimitPartition.GetFixedWindowLimiter(
                context.Connection.RemoteIpAddress?.ToString() ?? "local",
                _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 15,
                    Window = TimeSpan.FromMinutes(1),
                    QueueLimit = 0
                }));
        });
        builder.Services.AddSingleton<CommunicationMonitor>();
        builder.Services.AddSingleton<ClientStatusRegistry>();
        builder.Services.AddSingleton<ComponentDiagnosticsService>();
        builder.Services.AddSingleton<MonitoredControlBroadcast>();
        builder.Services.Configure<MariaDbOptions>(builder.Configuration.GetSection("Database"));
        // ValidateOnStart makes bad values fail host startup instead of the first options access;
        // StatusInterval 5s with HeartbeatTimeout 15s passes, while 15s with 15s is rejected.
        builder.Services.AddOptions<RuntimeOptions>()
            .BindConfiguration("Runtime")
            // Both intervals must be positive and the status interval must stay below the heartbeat timeout.
            .Validate(o => o.HeartbeatTimeout > TimeSpan.Zero &&
                o.StatusInterval > TimeSpan.Zero &&
                o.StatusInterval < o.HeartbeatTimeout,
                "Runtime intervals must be positive and StatusInterval must be below HeartbeatTimeout.")
            .ValidateOnStart();
        builder.Services.AddSingleton<MariaDbConnectionFactory>();
        // The expanded limit may equal but not undercut the archive limit, so a 100 MB archive
        // limit with a 50 MB expanded limit stops the host from starting.
        builder.Services.AddOptions<BackupOptions>()
            .BindConfiguration("Backup")
            .Validate(o => o.MaxArchiveBytes > 0 && o.MaxExpandedBytes >= o.MaxArchiveBytes,
                "Invalid backup size limits.")
            .ValidateOnStart();
        builder.Services.AddSingleton<PelroVik.Application.IBackupDatabase, MariaDbBackupDatabase>();
        builder.Services.AddSingleton<BackupService>();
        builder.Services.AddHostedService(services => services.GetRequiredService<BackupService>());
        builder.Services.AddSingleton<MigrationRunner>();
        builder.Services.AddSingleton<MigrationState>();
        builder.Services.AddSingleton<PelroVik.Application.IDatabaseReadiness, MariaDbReadiness>();
        builder.Services.AddSingleton<ServerInitialization>();
        builder.Services.AddSingleton<AdapterRuntimeRegistry>();
        builder.Services.AddSingleton<AdapterOperationRegistry>();
        builder.Services.AddSingleton<LocomotiveRuntimeRegistry>();
        // Bounds are inclusive: command timeout and sync retry must lie in 100–120000 ms and the
        // route delay in 0–5000 ms, so a CommandTimeoutMs of 50 fails startup.
        builder.Services.AddOptions<AccessoryRuntimeOptions>()
            .BindConfiguration("AccessoryRuntime")
            .Validate(o => o.CommandTimeoutMs is >= 100 and <= 120000 &&
                o.SyncRetryMs is >= 100 and <= 120000 &&
                o.RouteInterCommandDelayMs is >= 0 and <= 5000, "Invalid accessory timing limits.")
            .ValidateOnStart();
        builder.Services.AddSingleton<AccessoryRuntimeRegistry>();
        builder.Services.AddSingleton<DigitalSystemRuntimeRegistry>();
        builder.Services.AddSingleton<FeedbackRuntimeRegistry>();
        builder.Services.AddSingleton<AccessoryRouteRuntimeService>();
        builder.Services.AddHostedService(services => services.GetRequiredService<AccessoryRouteRuntimeService>());
        // Registered only as IHostedService, so these instances cannot be injected by their own
        // type elsewhere.
        builder.Services.AddHostedService<PelroVik.Server.Services.AccessoryContentService>();
        builder.Services.AddHostedService<PelroVik.Server.Services.AccessoryTickService>();
        builder.Services.AddHostedService<PelroVik.Server.Services.AccessoryBroadcastService>();
        builder.Services.AddHostedService<PelroVik.Server.Services.DigitalSystemRoutingService>();
        builder.Services.AddHostedService<PelroVik.Server.Services.DigitalSystemTickService>();
        builder.Services.AddHostedService<PelroVik.Server.Services.DigitalSystemBroadcastService>();
        builder.Services.AddHostedService<PelroVik.Server.Services.FeedbackRoutingService>();
        builder.Services.AddHostedService<PelroVik.Server.Services.FeedbackTickService>();
        builder.Services.AddHostedService<PelroVik.Server.Services.FeedbackBroadcastService>();
        builder.Services.AddHostedService<PelroVik.Server.Services.ControlContentService>();
        builder.Services.AddHostedService<PelroVik.Server.Services.ControlTickService>();
        builder.Services.AddHostedService<PelroVik.Server.Services.ControlBroadcastService>();
        builder.Services.AddSingleton<SystemStatusService>();
        builder.Services.AddSingleton<PelroVik.Application.IRollingStockLibraryRepository, MariaDbRollingStockLibraryRepository>();
        builder.Services.AddSingleton<PelroVik.Application.ITrackPlanRepository, MariaDbTrackPlanRepository>();
        builder.Services.AddSingleton<PelroVik.Application.ISetupRepository, MariaDbSetupRepository>();
        builder.Services.AddSingleton<PelroVik.Application.IDigitalSystemRepository, MariaDbDigitalSystemRepository>();
        builder.Services.AddSingleton<PelroVik.Application.IActiveSetupRepository, MariaDbActiveSetupRepository>();
        builder.Services.AddSingleton<ContentMutation>();
        builder.Services.AddSingleton<ActiveSetupService>();
        // Exposes the already registered ActiveSetupService under its interface, so both resolve
        // to one object and share its state.
        builder.Services.AddSingleton<IActiveSetupContext>(services => services.GetRequiredService<ActiveSetupService>());
        builder.Services.AddSingleton<IActiveSetupNotifier, ActiveSetupNotifier>();
        builder.Services.AddSingleton<RollingStockLibraryService>();
        builder.Services.AddSingleton<TrackPlanService>();
        builder.Services.AddSingleton<SetupService>();
        builder.Services.AddSingleton<DigitalSystemService>();
        builder.Services.AddSingleton<AdapterDigitalSystemRegistration>();
        builder.Services.AddHostedService<AdapterDigitalSystemDiscoveryService>();
        builder.Services.AddSingleton<PelroVik.Application.IRollingStockImportRepository, MariaDbRollingStockImportRepository>();
        builder.Services.AddSingleton<RollingStockImportService>();
        builder.Services.AddSingleton<PelroVik.Application.IRollingStockTransferDefinitionRepository, MariaDbRollingStockTransferDefinitionRepository>();
        builder.Services.AddSingleton<RollingStockFileReader>();
        builder.Services.AddSingleton<RollingStockFileTransferService>();
        builder.Services.AddSingleton<PelroVik.Application.IRollingStockRepository, MariaDbRollingStockRepository>();
        builder.Services.AddSingleton<RollingStockService>();
        // Only absolute http or https URLs pass; a relative value or another scheme fails startup,
        // as does a timeout outside 2–120 seconds.
        builder.Services.AddOptions<LocomotiveDatabaseOptions>()
            .BindConfiguration("LocomotiveDatabase")
            .Validate(options => Uri.TryCreate(options.BaseUrl, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
                options.TimeoutSeconds is >= 2 and <= 120,
                "Invalid central locomotive database URL or timeout.")
            .ValidateOnStart();
        builder.Services.AddHttpClient<LocomotiveDatabaseClient>((services, client) =>
        {
            var options = services.GetRequiredService<Microsoft.Extensions.Options.IOptions<LocomotiveDatabaseOptions>>().Value;
            // Trailing slashes are normalized to exactly one because relative request URIs
            // otherwise replace the last path segment: with a base ending in /api, a relative path
            // items would resolve to /items instead of /api/items.
            client.BaseAddress = new Uri(options.BaseUrl.TrimEnd('/') + "/", UriKind.Absolute);
            // The validated 2–120 second value replaces HttpClient's default 100-second timeout.
            client.Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds);
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"PelroVik/{FoundationVersions.Application} LokDB-client");
        });
        builder.Services.AddSingleton<LocomotiveDatabaseService>();
        builder.Services.AddSingleton<FunctionTemplateService>();
        builder.Services.AddSingleton<PelroVik.Application.IAccessoryRepository, MariaDbAccessoryRepository>();
        builder.Services.AddSingleton<AccessoryService>();
        builder.Services.AddSingleton<AccessoryRouteService>();
        builder.Services.AddSingleton<PelroVik.Application.ITrackElementRepository, MariaDbTrackElementRepository>();
        builder.Services.AddSingleton<TrackElementService>();
        // 25L * 1024 * 1024 caps each file at 26214400 bytes, and 16777216 pixels equals 4096 x
        // 4096, so an 8192 x 8192 image passes the dimension check but fails the pixel check.
        builder.Services.AddOptions<MediaOptions>()
            .BindConfiguration("Media")
            .Validate(o => !string.IsNullOrWhiteSpace(o.RootPath) &&
                o.LocomotiveImageMaxBytes is > 0 and <= 25L * 1024 * 1024 &&
                o.FunctionIconMaxBytes is > 0 and <= 25L * 1024 * 1024 &&
                o.MaxDimension is > 0 and <= 8192 &&
                o.MaxPixels is > 0 and <= 16777216,
                "Invalid media limits or storage path.")
            .ValidateOnStart();
        // On Windows a relative media path is placed below the common application data folder.
        builder.Services.PostConfigure<MediaOptions>(options =>
        {
            // Post-configuration runs before validation, so the rewritten path is what the
            // validator and later readers of the options see; on a default installation media
            // becomes ProgramData\PelroVik\media. On other systems a relative path is left
            // unchanged.
            if (OperatingSystem.IsWindows() && !Path.IsPathRooted(options.RootPath))
                options.RootPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "PelroVik", options.RootPath);
        });
        builder.Services.AddSingleton<PelroVik.Application.IMediaStorage, FileSystemMediaStorage>();
        builder.Services.AddHostedService<MediaCleanupService>();
        builder.Services.AddProblemDetails();
        builder.Services.AddHostedService<DatabaseInitializationService>();
        builder.Services.AddHostedService<StatusBroadcastService>();
        // Hub filters run in the order added, so the backup filter wraps each hub call outside the
        // monitor filter.
        builder.Services.AddSignalR(options =>
        {
            options.AddFilter<BackupMaintenanceHubFilter>();
            options.AddFilter<MonitorHubFilter>();
        });
        // Accepts incoming gRPC messages up to 8388608 bytes (8 MiB) instead of the 4 MiB default.
        builder.Services.AddGrpc(options => options.MaxReceiveMessageSize = 8 * 1024 * 1024);
        builder.Services.AddHealthChecks()
            .AddCheck<ReadinessHealthCheck>("ready", tags: ["ready"]);
        // Without a Web:AllowedOrigins section the single localhost fallback origin applies.
        // AllowCredentials cannot be combined with an any-origin policy, so origins must be listed
        // explicitly.
        builder.Services.AddCors(options => options.AddDefaultPolicy(policy =>
            policy.WithOrigins(builder.Configuration.GetSection("Web:AllowedOrigins").Get<string[]>()
                ?? ["http://localhost:8080"])
                .AllowAnyHeader().AllowAnyMethod().AllowCredentials()));

        var app = builder.Build();
        // UseRouting comes first so CORS, authorization and the rate limiter can read the selected
        // endpoint's metadata.
        app.UseRouting();
        app.UseCors();
        app.UseContentErrors();
        // Authentication precedes authorization and the three custom middlewares, so
        // HttpContext.User is already populated when they run.
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseMiddleware<MonitorHttpMiddleware>();
        app.UseMiddleware<UserPermissionsMiddleware>();
        app.UseMiddleware<BackupMaintenanceMiddleware>();
        // The limiter sits after routing, which endpoint-specific policies such as user-login
        // require; requests ended earlier in the pipeline never consume a permit.
        app.UseRateLimiter();
        // A predicate of false runs no checks, so liveness reports healthy whenever the process
        // answers HTTP; readiness runs only checks tagged ready and is the path the --healthcheck
        // mode probes.
        app.MapHealthChecks("/health/live", new HealthCheckOptions { Predicate = _ => false });
        app.MapHealthChecks("/health/ready", new HealthCheckOptions { Predicate = check => check.Tags.Contains("ready") });
        app.MapGet("/api/v1/system/status", (SystemStatusService status, CancellationToken cancellationToken) => status.GetAsync(cancellationToken));
        app.MapGet("/api/v1/mobile/registration", (Microsoft.Extensions.Options.IOptions<MobileRegistrationOptions> options) =>
            new MobileRegistrationDefaults(options.Value.ServerUrl, options.Value.ProfileName));
        app.MapContentEndpoints();
        app.MapUserEndpoints();
        app.MapBackupEndpoints();
        app.MapSponsoringEndpoints();
        app.MapRollingStockEndpoints();
        app.MapLocomotiveDatabaseEndpoints();
        app.MapAccessoryEndpoints();
        app.MapTrackElementEndpoints();
        app.MapDigitalSystemEndpoints();
        app.MapRollingStockImportEndpoints();
        app.MapRollingStockFileTransferEndpoints();
        // Runtime snapshots are marked no-store so browsers and proxies never serve a stale copy
        // of live state.
        app.MapGet("/api/v1/control/accessories", (HttpContext context, AccessoryRuntimeRegistry runtime) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return runtime.Snapshot();
        });
        app.MapGet("/api/v1/control/accessory-route-executions", (HttpContext context, AccessoryRouteRuntimeService routes) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return routes.Snapshot();
        });
        app.MapGet("/api/v1/control/locomotives", (LocomotiveRuntimeRegistry runtime) => runtime.Snapshot());
        app.MapGet("/api/v1/control/digital-system", (DigitalSystemRuntimeRegistry runtime) => runtime.Snapshot());
        app.MapGet("/api/v1/control/feedback", (HttpContext context, FeedbackRuntimeRegistry runtime) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return runtime.Snapshot();
        });
        app.MapGet("/api/v1/diagnostics/feedback", (HttpContext context, FeedbackRuntimeRegistry runtime, long? after) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            // A missing or negative after value becomes 0; after=-5 is passed on as 0.
            return runtime.Diagnostics(Math.Max(0, after ?? 0));
        });
        app.MapGet("/api/v1/monitor", (HttpContext context, CommunicationMonitor monitor, long? after, string? system, string? search, int? limit) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            // The search text is cut to its first 500 characters and limit defaults to 200; after
            // and system are forwarded unchanged, including null.
            return monitor.Read(after, system, search is { Length: > 500 } ? search[..500] : search, limit ?? 200);
        });
        app.MapGet("/api/v1/monitor/export", (HttpContext context, CommunicationMonitor monitor, TimeProvider clock, string? system, string? search) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            var export = monitor.Export(system, search, clock.GetUtcNow());
            // The file name embeds the export's own UTC timestamp in yyyyMMdd-HHmmss form, so it
            // matches the time recorded inside the exported data.
            var fileName = $"pelrovik-monitor-{export.ExportedAtUtc:yyyyMMdd-HHmmss}.json";
            // The export is serialized straight into the response stream with source-generated
            // ContentJsonContext metadata, and RequestAborted stops serialization when the client
            // disconnects.
            return Results.Stream(output => System.Text.Json.JsonSerializer.SerializeAsync(output, export, ContentJsonContext.Default.MonitorExport, context.RequestAborted), "application/json", fileName);
        });
        app.MapGet("/api/v1/client-status", (HttpContext context, ClientStatusRegistry clients) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return clients.Snapshot();
        });
        app.MapGet("/api/v1/diagnostics/components", async (HttpContext context, ComponentDiagnosticsService diagnostics, CancellationToken cancellationToken) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return await diagnostics.SnapshotAsync(cancellationToken);
        });
        app.MapHub<ControlHub>("/hubs/control");
        app.MapGrpcService<AdapterConnectionService>();
        // Logged after Build and before RunAsync, so it appears once the container and pipeline
        // exist but before hosted services start.
        app.Logger.LogInformation("PelroVik Server starting, application version {Version}", FoundationVersions.Application);
        await app.RunAsync();
        // Reached only after the host shuts down normally; an exception from RunAsync propagates
        // out of Main instead.
        return 0;
    }
}
