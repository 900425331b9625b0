// Stand-in for the central locomotive database ("LokDB") that PelroVik.Server reaches through
// LocomotiveDatabaseClient (setting LocomotiveDatabase:BaseUrl). It answers exactly the requests that
// client makes, from the data it ships in data/ (locomotives.json and data/images/<id>-<key>[-preview].png):
//   GET api/v1/images?limit&q&railwayCompany&country&vehicleType   search with facets
//   GET api/v1/railway-companies | countries | vehicle-types        facet values
//   GET api/v1/images/{id}[?imageKey]                                one entry (its selected picture)
//   GET api/v1/images/{id}/file | /preview [?v][&imageKey]          the picture as PNG
// Files are read on every request, so a changed image shows up with a new SHA-256 (as a refresh needs).
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace PelroVik.Stubs.LocomotiveDatabase;

public sealed class LocomotiveDatabaseStub : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly WebApplication app;

    private LocomotiveDatabaseStub(WebApplication app, Uri baseUrl) { this.app = app; BaseUrl = baseUrl; }

    /// <summary>http://127.0.0.1:port/ of the running stand-in.</summary>
    public Uri BaseUrl { get; }

    /// <summary>The data folder shipped beside the stand-in's assembly.</summary>
    public static string DefaultDataDirectory => Path.Combine(AppContext.BaseDirectory, "locomotive-database-data");

    /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/> (0 = any free port).</summary>
    public static async Task<LocomotiveDatabaseStub> StartAsync(int port, string? dataDirectory = null)
    {
        var data = dataDirectory ?? DefaultDataDirectory;
        var builder = WebApplication.CreateSlimBuilder();
        // Only the given port: no appsettings.json of whatever folder it runs in (a test's may hold the server's endpoints).
        builder.Configuration.Sources.Clear();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options => options.Listen(System.Net.IPAddress.Loopback, port));
        var app = builder.Build();
        Map(app, data);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new LocomotiveDatabaseStub(app, new Uri(address.TrimEnd('/') + "/"));
    }

    /// <summary>Completes when the host is asked to stop (Ctrl+C or SIGTERM when run as a program).</summary>
    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    private static void Map(WebApplication app, string data)
    {
        app.MapGet("/api/v1/images", (HttpRequest request) =>
        {
            var limit = int.TryParse(request.Query["limit"], out var value) ? Math.Clamp(value, 1, 100) : 50;
            var entries = Load(data);
            var query = Terms(request.Query["q"]);
            var companies = Values(request.Query["railwayCompany"]);
            var countries = Values(request.Query["country"]);
            var types = Values(request.Query["vehicleType"]);
            bool Matches(Entry entry, bool company = true, bool country = true, bool type = true) =>
                query.All(term => entry.SearchText.Contains(term, StringComparison.OrdinalIgnoreCase))
                && (!company || companies.Count == 0 || companies.Contains(entry.RailwayCompany) || companies.Contains(entry.RailwayCompanyCode))
                && (!country || countries.Count == 0 || countries.Contains(entry.CountryCode))
                && (!type || types.Count == 0 || types.Contains(entry.VehicleType));
            // Each facet counts the entries that match every other filter, so its own choices stay visible.
            static object[] Facets(IEnumerable<string> values) => [.. values.GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
                .Select(group => new { Value = group.Key, Count = group.Count() }).OrderByDescending(facet => facet.Count).ThenBy(facet => facet.Value, StringComparer.OrdinalIgnoreCase)];
            var matches = entries.Where(entry => Matches(entry)).OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).ThenBy(entry => entry.Id, StringComparer.Ordinal).ToArray();
            return Results.Json(new
            {
                Items = matches.Take(limit).Select(entry => Describe(entry, entry.Pictures[0], data)).ToArray(),
                Total = matches.Length,
                CountryFacets = Facets(entries.Where(entry => Matches(entry, country: false)).Select(entry => entry.CountryCode)),
                RailwayCompanyFacets = Facets(entries.Where(entry => Matches(entry, company: false)).Select(entry => entry.RailwayCompany)),
                VehicleTypeFacets = Facets(entries.Where(entry => Matches(entry, type: false)).Select(entry => entry.VehicleType)),
            }, Json);
        });
        app.MapGet("/api/v1/railway-companies", () => Distinct(Load(data).Select(entry => entry.RailwayCompany)));
        app.MapGet("/api/v1/countries", () => Distinct(Load(data).Select(entry => entry.CountryCode)));
        app.MapGet("/api/v1/vehicle-types", () => Distinct(Load(data).Select(entry => entry.VehicleType)));
        app.MapGet("/api/v1/images/{id}", (string id, string? imageKey) =>
            Find(data, id, imageKey) is { } found ? Results.Json(Describe(found.Entry, found.Picture, data), Json) : Results.NotFound());
        app.MapGet("/api/v1/images/{id}/file", (string id, string? imageKey) =>
            Find(data, id, imageKey) is { } found ? Results.File(File.ReadAllBytes(ImagePath(data, found.Entry, found.Picture, false)), "image/png") : Results.NotFound());
        app.MapGet("/api/v1/images/{id}/preview", (string id, string? imageKey) =>
            Find(data, id, imageKey) is { } found ? Results.File(File.ReadAllBytes(ImagePath(data, found.Entry, found.Picture, true)), "image/png") : Results.NotFound());
    }

    private static string[] Distinct(IEnumerable<string> values) => [.. values.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)];
    private static string[] Terms(string? query) => query?.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
    private static HashSet<string> Values(Microsoft.Extensions.Primitives.StringValues values) =>
        values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static (Entry Entry, Picture Picture)? Find(string data, string id, string? imageKey)
    {
        var entry = Load(data).SingleOrDefault(value => value.Id == id);
        var picture = entry?.Pictures.FirstOrDefault(value => imageKey is null || value.Key == imageKey);
        return entry is null || picture is null ? null : (entry, picture);
    }

    private static string ImagePath(string data, Entry entry, Picture picture, bool preview) =>
        Path.Combine(data, "images", $"{entry.Id}-{picture.Key}{(preview ? "-preview" : "")}.png");

    private static object Describe(Entry entry, Picture picture, string data)
    {
        var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(ImagePath(data, entry, picture, false))));
        string Url(string key, string kind) => $"/api/v1/images/{Uri.EscapeDataString(entry.Id)}/{kind}?imageKey={Uri.EscapeDataString(key)}";
        return new
        {
            entry.Id, entry.Version, entry.Name, entry.RailwayCompany, entry.RailwayCompanyCode, entry.ModelName, entry.RoadNumber,
            entry.Manufacturer, entry.VehicleType, entry.CountryCode,
            ImageUrl = Url(picture.Key, "file"), ImageSha256 = sha, picture.UpdatedAtUtc, PreviewImageUrl = Url(picture.Key, "preview"),
            ImageKey = picture.Key,
            Images = entry.Pictures.Select(value => new
            {
                value.Key, value.Label, value.Version, ImageUrl = Url(value.Key, "file"), PreviewImageUrl = Url(value.Key, "preview"),
                ImageSha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(ImagePath(data, entry, value, false)))), value.UpdatedAtUtc
            }).ToArray()
        };
    }

    private static Entry[] Load(string data) =>
        JsonSerializer.Deserialize<Entry[]>(File.ReadAllText(Path.Combine(data, "locomotives.json")), Json) ?? [];

    private sealed record Picture(string Key, string Label, int Version, DateTimeOffset UpdatedAtUtc);

    private sealed record Entry(string Id, int Version, string Name, string RailwayCompany, string RailwayCompanyCode, string ModelName,
        string RoadNumber, string Manufacturer, string VehicleType, string CountryCode, Picture[] Pictures)
    {
        public string SearchText => string.Join(' ', Name, RailwayCompany, RailwayCompanyCode, ModelName, RoadNumber, Manufacturer);
    }
}
