/*
 * Drives the rolling-stock API end to end. It covers locomotives with a decoder, functions, a
 * favourite flag and collections, and applying a function template. It imports a CSV file through
 * inspect, preview and apply, then exports it again. It also imports a roster from a digital
 * system through an adapter connected over gRPC. Each test starts from its own library from
 * CreateLibraryAsync. Imports take two steps: a preview yields an id and proposed actions per
 * item, and apply consumes that id with decisions keyed by external reference.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PelroVik.Adapter.Core;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Contracts;

namespace PelroVik.Server.Tests;

[Collection(ServerCollection.Name)]
public sealed class RollingStockTests(ServerFixture server)
{
    private HttpClient Client => server.Client;

    /// <summary>
    /// Creates a library under a unique name and returns its id.
    /// </summary>
    private async Task<Guid> CreateLibraryAsync() =>
        (await Client.PostAsJsonAsync("api/v1/rolling-stock-libraries", new ContentRequest(Api.Unique("Library"), "", "")).ReadAsync(HttpStatusCode.Created)).Id();

    [Fact]
    public async Task LocomotivesDecodersFunctionsFavouritesAndCollections()
    {
        var library = await CreateLibraryAsync();
        var locomotive = (await Client.PostAsJsonAsync($"api/v1/rolling-stock-libraries/{library}/locomotives",
            new LocomotiveRequest { Name = "BR 218", Manufacturer = "Märklin", LocomotiveType = "diesel", Scale = "h0" }).ReadAsync(HttpStatusCode.Created)).Id();
        var path = $"api/v1/locomotives/{locomotive}";
        // Decoder settings are replaced with PUT; address 218 comes back as decoderAddress below.
        await Client.PutAsJsonAsync(path + "/decoder", new DecoderRequest { Protocol = "dcc", Address = 218, SpeedSteps = 28 }).ReadAsync();
        await Client.PostAsJsonAsync(path + "/functions", new FunctionRequest { FunctionNumber = 0, Name = "Licht", IconKey = "light" }).ReadAsync(HttpStatusCode.Created);
        await Client.PutAsJsonAsync(path + "/favorite", new FavoriteRequest(true)).ReadAsync();
        var collection = (await Client.PostAsJsonAsync($"api/v1/rolling-stock-libraries/{library}/collections", new CollectionRequest { Name = "Diesel" }).ReadAsync(HttpStatusCode.Created)).Id();
        await Client.PutAsJsonAsync(path + "/collections", new MembershipRequest([collection])).ReadAsync();

        var loaded = await Client.GetAsync(path).ReadAsync();
        Assert.Equal("dcc", loaded.GetProperty("decoderProtocol").GetString());
        Assert.Equal(218, loaded.GetProperty("decoderAddress").GetInt32());
        Assert.True(loaded.GetProperty("favorite").GetBoolean());
        // Both filters apply together, so the locomotive must be a favourite and in the collection
        // to be listed.
        var favourites = await Client.GetAsync($"api/v1/rolling-stock-libraries/{library}/locomotives?favorite=true&collectionId={collection}").ReadAsync();
        Assert.Equal(locomotive, Assert.Single(favourites.GetProperty("items").EnumerateArray()).Id());
        Assert.Single((await Client.GetAsync(path + "/functions").ReadAsync()).EnumerateArray());
        // The icon key used on the function is one of the catalog's function icons.
        Assert.Contains((await Client.GetAsync("api/v1/catalog/function-icons").ReadAsync()).EnumerateArray(), icon => icon.GetProperty("key").GetString() == "light");

        // Deleting answers 204, after which the locomotive reads as not_found.
        await Client.DeleteAsync(path).ReadAsync(HttpStatusCode.NoContent);
        Assert.Equal("not_found", await Client.GetAsync(path).CodeAsync(HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task FunctionTemplateIsAppliedToALocomotive()
    {
        var library = await CreateLibraryAsync();
        var locomotive = (await Client.PostAsJsonAsync($"api/v1/rolling-stock-libraries/{library}/locomotives", new LocomotiveRequest { Name = "V 100" }).ReadAsync(HttpStatusCode.Created)).Id();
        var template = await Client.PostAsJsonAsync("api/v1/function-templates", new FunctionTemplateRequest
        {
            Name = Api.Unique("Sounddecoder"), NameEn = "Sound decoder",
            Functions = [new() { FunctionNumber = 0, Name = "Licht", NameEn = "Light", IconKey = "light" }, new() { FunctionNumber = 2, Name = "Horn", NameEn = "Horn", IconKey = "horn", Mode = "momentary" }]
        }).ReadAsync(HttpStatusCode.Created);
        // The revision identifies the template version and is passed back when applying, so a
        // changed template is detected.
        var revision = template.GetProperty("revision").GetGuid();
        var applied = await Client.PostAsJsonAsync($"api/v1/locomotives/{locomotive}/functions/from-template",
            new ApplyFunctionTemplateRequest(template.Id(), revision, "en")).ReadAsync();
        Assert.Equal(["Light", "Horn"], applied.EnumerateArray().Select(function => function.GetProperty("data").GetProperty("name").GetString()));
        Assert.Equal(2, (await Client.GetAsync($"api/v1/locomotives/{locomotive}/functions").ReadAsync()).GetArrayLength());
        // A revision that doesn't match the template's current one is refused with 409
        // template_changed.
        Assert.Equal("template_changed", await Client.PostAsJsonAsync($"api/v1/locomotives/{locomotive}/functions/from-template",
            new ApplyFunctionTemplateRequest(template.Id(), Guid.NewGuid(), "en")).CodeAsync(HttpStatusCode.Conflict));
    }

    [Fact]
    public async Task FileImportInspectPreviewApplyAndExport()
    {
        var library = await CreateLibraryAsync();
        var basePath = $"api/v1/rolling-stock-libraries/{library}";
        // BR 103's description contains the delimiter and is quoted; Re 460 ends with an empty
        // description.
        var csv = "Name;Adresse;Protokoll;Beschreibung\r\nBR 103;103;dcc;\"Intercity; rot\"\r\nRe 460;460;mfx;\r\n";
        var inspection = await UploadAsync(basePath + "/file-import/inspect", "roster.csv", Encoding.UTF8.GetBytes(csv)).ReadAsync();
        Assert.Equal(";", inspection.GetProperty("delimiter").GetString());
        var columns = inspection.GetProperty("sheets")[0].GetProperty("columns");
        // Suggested fields follow the German headers in column order.
        Assert.Equal(["name", "decoder-address", "decoder-protocol", "description"], columns.EnumerateArray().Select(column => column.GetProperty("suggestedField").GetString()));

        // The definition maps each column index and header to a field, with the same ";" delimiter
        // as the file.
        var definition = await Client.PostAsJsonAsync(basePath + "/transfer-definitions", new RollingStockTransferDefinitionRequest("Roster", "csv", ";", true, null,
            [new(0, "Name", "name"), new(1, "Adresse", "decoder-address"), new(2, "Protokoll", "decoder-protocol"), new(3, "Beschreibung", "description")])).ReadAsync();
        // The preview combines the upload kept from inspect with the definition.
        var preview = await Client.PostAsJsonAsync(basePath + "/file-import/preview", new RollingStockFilePreviewRequest(inspection.GetProperty("uploadId").GetGuid(), definition.Id())).ReadAsync();
        var items = preview.GetProperty("preview").GetProperty("items");
        Assert.All(items.EnumerateArray(), item => Assert.Equal("new", item.GetProperty("proposedAction").GetString()));
        // Decisions are keyed by each item's externalReference and accept the proposed "new".
        var decisions = items.EnumerateArray().Select(item => new RollingStockImportDecisionDto(item.GetProperty("source").GetProperty("externalReference").GetString()!, "new")).ToArray();
        var result = await Client.PostAsJsonAsync(basePath + "/file-import/apply", new RollingStockFileApplyRequest(definition.Id(),
            new RollingStockImportApplyRequest(preview.GetProperty("preview").GetProperty("previewId").GetGuid(), decisions))).ReadAsync();
        Assert.Equal(2, result.GetProperty("imported").GetInt32());

        using var export = await Client.GetAsync($"{basePath}/file-export/{definition.Id()}");
        export.EnsureSuccessStatusCode();
        // The export starts with a BOM, which is trimmed before splitting on CRLF.
        var lines = (await export.Content.ReadAsStringAsync()).TrimStart('\uFEFF').Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        // The export reproduces the imported CSV, quoting only the cell that contains the
        // delimiter.
        Assert.Equal(["Name;Adresse;Protokoll;Beschreibung", "BR 103;103;dcc;\"Intercity; rot\"", "Re 460;460;mfx;"], lines);
    }

    [Fact]
    public async Task FileImportReportsRowIssuesAndRefusesUnreadableFiles()
    {
        var library = await CreateLibraryAsync();
        var basePath = $"api/v1/rolling-stock-libraries/{library}";
        // Data rows start at row 2 after the header: an empty name, an address of 99999 and an
        // address of "x".
        var inspection = await UploadAsync(basePath + "/file-import/inspect", "bad.csv", Encoding.UTF8.GetBytes("Name,Adresse\n,3\nBR 1,99999\nBR 2,x\n")).ReadAsync();
        var definition = await Client.PostAsJsonAsync(basePath + "/transfer-definitions", new RollingStockTransferDefinitionRequest("Bad", "csv", ",", true, null,
            [new(0, "Name", "name"), new(1, "Adresse", "decoder-address")])).ReadAsync();
        var preview = await Client.PostAsJsonAsync(basePath + "/file-import/preview", new RollingStockFilePreviewRequest(inspection.GetProperty("uploadId").GetGuid(), definition.Id())).ReadAsync();
        // With row issues the preview itself is null, so there is nothing to apply.
        Assert.Equal(JsonValueKindNull, preview.GetProperty("preview").ValueKind);
        // Each issue names the row, the mapped field and the kind of failure: required, range or
        // integer.
        Assert.Equal([(2, "name", "required"), (3, "decoder-address", "range"), (4, "decoder-address", "integer")],
            preview.GetProperty("issues").EnumerateArray().Select(issue => (issue.GetProperty("row").GetInt32(), issue.GetProperty("column").GetString(), issue.GetProperty("message").GetString())));
        Assert.Equal("file_import_invalid", await UploadAsync(basePath + "/file-import/inspect", "broken.csv", [0x41, 0xFF, 0xFE, 0x42]).CodeAsync(HttpStatusCode.BadRequest));
        // An unknown upload id is treated like an expired upload: 409 file_upload_expired.
        Assert.Equal("file_upload_expired", await Client.PostAsJsonAsync(basePath + "/file-import/preview", new RollingStockFilePreviewRequest(Guid.NewGuid(), definition.Id())).CodeAsync(HttpStatusCode.Conflict));
    }

    [Fact]
    public async Task ImportFromADigitalSystemReadsTheRosterThroughItsAdapter()
    {
        var library = await CreateLibraryAsync();
        // A z21-lan system offers no roster import, so a preview from it gives 409
        // not_roster_import_system.
        var z21 = await Client.PostAsJsonAsync("api/v1/digital-systems", new DigitalSystemRequest(Api.Unique("Z21"), "", null, "z21-lan", Guid.NewGuid(), ConnectionHost: "127.0.0.1", ConnectionPort: 21105)).ReadAsync(HttpStatusCode.Created);
        Assert.Equal("not_roster_import_system", await Client.PostAsJsonAsync($"api/v1/digital-systems/{z21.Id()}/rolling-stock/preview", new RollingStockImportPreviewRequest(library)).CodeAsync(HttpStatusCode.Conflict));
        await using var adapter = new RosterAdapter(server.GrpcAddress);
        // The ECoS system is bound to the adapter's id while the adapter is still not started.
        var ecos = await Client.PostAsJsonAsync("api/v1/digital-systems", new DigitalSystemRequest(Api.Unique("ECoS"), "", null, "ecos-tcp", adapter.Id, ConnectionHost: "127.0.0.1", ConnectionPort: 15471)).ReadAsync(HttpStatusCode.Created);
        var previewPath = $"api/v1/digital-systems/{ecos.Id()}/rolling-stock/preview";
        // Until the adapter connects, preview answers 409 adapter_unavailable.
        Assert.Equal("adapter_unavailable", await Client.PostAsJsonAsync(previewPath, new RollingStockImportPreviewRequest(library)).CodeAsync(HttpStatusCode.Conflict));

        await adapter.StartAsync();
        // Polls every 100 ms for up to 10 seconds while the adapter registers; after the deadline
        // the last response goes to ReadAsync as it is.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        JsonElement preview;
        while (true)
        {
            using var response = await Client.PostAsJsonAsync(previewPath, new RollingStockImportPreviewRequest(library));
            if (response.IsSuccessStatusCode || DateTime.UtcNow > deadline) { preview = await Task.FromResult(response).ReadAsync(); break; }
            await Task.Delay(100);
        }
        // The server sent the system's configured host and port to the adapter along with the
        // operation.
        Assert.Equal(("127.0.0.1", 15471), (adapter.Host, adapter.Port));
        var item = Assert.Single(preview.GetProperty("items").EnumerateArray());
        Assert.Equal("new", item.GetProperty("proposedAction").GetString());
        // Function 1 has no name in the roster and appears as F1.
        Assert.Equal(["Licht", "F1"], item.GetProperty("source").GetProperty("functions").EnumerateArray().Select(function => function.GetProperty("name").GetString()));
        // Two applies of the same preview run at once; one succeeds and the other gets 409, and
        // sorting puts OK (200) before Conflict (409).
        var applies = await Task.WhenAll(Enumerable.Range(0, 2).Select(_ => Client.PostAsJsonAsync($"api/v1/digital-systems/{ecos.Id()}/rolling-stock/apply",
            new RollingStockImportApplyRequest(preview.GetProperty("previewId").GetGuid(), [new RollingStockImportDecisionDto("ecos:1001", "new")]))));
        Assert.Equal([HttpStatusCode.OK, HttpStatusCode.Conflict], applies.Select(response => response.StatusCode).Order());
        var result = await Task.FromResult(applies.Single(response => response.IsSuccessStatusCode)).ReadAsync();
        var locomotive = Assert.Single(result.GetProperty("locomotiveIds").EnumerateArray()).GetGuid();
        // Decoder address 3 comes from the adapter's roster entry.
        Assert.Equal(3, (await Client.GetAsync($"api/v1/locomotives/{locomotive}").ReadAsync()).GetProperty("decoderAddress").GetInt32());
        // The successful apply consumed the preview, so reusing it gives import_preview_expired.
        Assert.Equal("import_preview_expired", await Client.PostAsJsonAsync($"api/v1/digital-systems/{ecos.Id()}/rolling-stock/apply", new RollingStockImportApplyRequest(preview.GetProperty("previewId").GetGuid(),
            [new RollingStockImportDecisionDto("ecos:1001", "new")])).CodeAsync(HttpStatusCode.Conflict));
    }

    /// <summary>An ECoS adapter (the adapter core's worker, registering as the ECoS adapter does) whose command station holds one locomotive.</summary>
    private sealed class RosterAdapter(Uri grpcAddress) : IAdapterOperationHandler, IAsyncDisposable
    {
        /// <summary>
        /// emit is set while the worker is connected and cleared on disconnect; results go out only
        /// while it is set.
        /// </summary>
        private Action<AdapterMessage>? emit;
        private AdapterWorker? worker;

        public Guid Id { get; } = Guid.NewGuid();
        public string? Host { get; private set; }
        public int Port { get; private set; }

        /// <summary>
        /// Starts an adapter worker that identifies as ecos-tcp with rolling-stock import enabled,
        /// uses this object as its operation handler and sends heartbeats every 200 ms.
        /// </summary>
        public Task StartAsync()
        {
            worker = new(Options.Create(new AdapterOptions { AdapterId = Id, ServerGrpcUrl = grpcAddress.ToString(), DisplayName = "Roster", HeartbeatInterval = TimeSpan.FromMilliseconds(200) }),
                new AdapterIdentity("ecos-tcp", "1.0", new PelroVik.Contracts.AdapterCapabilities(true, false, false, false, ControlProtocolVersion: 1, RollingStockImport: true),
                    new AdapterConnectionSettings { Host = "127.0.0.1", Port = 15471, ControlPolicy = "cooperative-transient" }),
                TimeProvider.System, NullLogger<AdapterWorker>.Instance, operations: this);
            return worker.StartAsync(CancellationToken.None);
        }

        public void Connected(Action<AdapterMessage> value) => emit = value;
        public void Disconnected() => emit = null;

        /// <summary>
        /// Every request gets an answer with its own operation id; only ReadRollingStock counts as
        /// success, yet the one roster entry is attached either way.
        /// </summary>
        public void Handle(AdapterOperationRequest request)
        {
            (Host, Port) = (request.TargetHost, request.TargetPort);
            var result = new AdapterOperationResult { OperationId = request.OperationId, Success = request.Kind == AdapterOperationKind.ReadRollingStock };
            var entry = new AdapterRollingStockEntry { ExternalReference = "ecos:1001", Name = "BR 89", Address = 3, Protocol = "dcc", SpeedSteps = 28, LocomotiveType = "steam" };
            entry.Functions.Add(new AdapterRollingStockFunction { FunctionNumber = 0, Name = "Licht", IconKey = "light" });
            entry.Functions.Add(new AdapterRollingStockFunction { FunctionNumber = 1, Momentary = true });
            result.RollingStock.Add(entry);
            // With no connection, the result is dropped.
            emit?.Invoke(new AdapterMessage { ProtocolVersion = 1, AdapterOperationResult = result });
        }

        public async ValueTask DisposeAsync()
        {
            // Nothing to stop if StartAsync never ran.
            if (worker is null) return;
            await worker.StopAsync(CancellationToken.None);
            worker.Dispose();
        }
    }

    /// <summary>
    /// Used where the preview is expected to be JSON null.
    /// </summary>
    private const System.Text.Json.JsonValueKind JsonValueKindNull = System.Text.Json.JsonValueKind.Null;

    private Task<HttpResponseMessage> UploadAsync(string path, string fileName, byte[] bytes)
    {
        // The file goes under the form field "file" with the given name and no declared content
        // type.
        var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", fileName } };
        return Client.PostAsync(path, form);
    }
}
