/*
 * Exercises the content REST API against the shared server: setups and the active setup, track
 * plans with panels and drawn elements, accessories and routes, and digital systems with setup
 * roles and locomotive and accessory bindings. The Api helpers wrap each HTTP call so that a test
 * states the status it expects, fails with the response body when the status differs, and reads
 * either the JSON result or its error code. Names and slugs carry random suffixes so repeated runs
 * and other tests on the same database don't collide. The test that switches the active setup
 * switches back in a finally block.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PelroVik.Contracts;

namespace PelroVik.Server.Tests;

/// <summary>Reads a response as JSON after checking its status (the body is shown when it differs).</summary>
internal static class Api
{
    /// <summary>
    /// Awaits the request, disposes the response, and fails with the actual status and body when
    /// the status differs from the one expected.
    /// </summary>
    public static async Task<JsonElement> ReadAsync(this Task<HttpResponseMessage> request, HttpStatusCode expected = HttpStatusCode.OK)
    {
        using var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode} instead of {(int)expected}: {body}");
        // An empty body, such as a 204 No Content, yields default, a JsonElement with no value.
        // Clone returns an element that does not depend on the parsed document.
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>
    /// Reads the error code from the JSON body. GetProperty throws if the body has no "code"
    /// property.
    /// </summary>
    public static async Task<string> CodeAsync(this Task<HttpResponseMessage> request, HttpStatusCode expected) =>
        (await request.ReadAsync(expected)).GetProperty("code").GetString()!;

    public static Guid Id(this JsonElement value) => value.GetProperty("id").GetGuid();

    /// <summary>
    /// Appends the first eight hex digits of a new GUID, for example "Library 3f2a9c1b".
    /// </summary>
    public static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N")[..8];
}

[Collection(ServerCollection.Name)]
public sealed class ContentTests(ServerFixture server)
{
    private HttpClient Client => server.Client;

    /// <summary>
    /// Each call creates a fresh library and plan with unique names.
    /// </summary>
    private async Task<(Guid Library, Guid Plan)> CreateLibraryAndPlanAsync()
    {
        var library = await Client.PostAsJsonAsync("api/v1/rolling-stock-libraries", new ContentRequest(Api.Unique("Library"), "", "")).ReadAsync(HttpStatusCode.Created);
        var plan = await Client.PostAsJsonAsync("api/v1/track-plans", new ContentRequest(Api.Unique("Plan"), "", "")).ReadAsync(HttpStatusCode.Created);
        return (library.Id(), plan.Id());
    }

    [Fact]
    public async Task SetupsAndTheActiveSetup()
    {
        var (library, plan) = await CreateLibraryAndPlanAsync();
        // Stores the currently active setup so the finally block can restore it.
        var previous = (await Client.GetAsync("api/v1/active-setup").ReadAsync()).GetProperty("setup").GetProperty("id").GetGuid();
        var slug = "setup-" + Guid.NewGuid().ToString("N")[..8];
        var setup = await Client.PostAsJsonAsync("api/v1/setups", new SetupRequest("Layout", slug, "", library, plan)).ReadAsync(HttpStatusCode.Created);
        // The slug lookup must return the same setup that was just created.
        Assert.Equal(setup.Id(), (await Client.GetAsync($"api/v1/setups/by-slug/{slug}").ReadAsync()).Id());
        // Reusing the slug is refused with a conflict, even with a different name and no plan.
        Assert.Equal("duplicate_slug", await Client.PostAsJsonAsync("api/v1/setups", new SetupRequest("Other", slug, "", library)).CodeAsync(HttpStatusCode.Conflict));
        try
        {
            // Setups are switched inside try, so a failing assertion still restores the previous
            // active setup.
            var active = await Client.PutAsJsonAsync("api/v1/active-setup", new ActivateSetupRequest(setup.Id())).ReadAsync();
            Assert.Equal(setup.Id(), active.GetProperty("setup").GetProperty("id").GetGuid());
            Assert.Equal(setup.Id(), (await Client.GetAsync("api/v1/active-setup").ReadAsync()).GetProperty("setup").GetProperty("id").GetGuid());
            // The empty GUID is refused as a validation error.
            Assert.Equal("validation", await Client.PutAsJsonAsync("api/v1/active-setup", new ActivateSetupRequest(Guid.Empty)).CodeAsync(HttpStatusCode.BadRequest));
        }
        finally
        {
            // ReadAsync also asserts a 200 response, so a failed restore fails the test here.
            await Client.PutAsJsonAsync("api/v1/active-setup", new ActivateSetupRequest(previous)).ReadAsync();
        }
        // The setup is deleted only after the previous setup is active again.
        await Client.DeleteAsync($"api/v1/setups/{setup.Id()}").ReadAsync(HttpStatusCode.NoContent);
        Assert.Equal("not_found", await Client.GetAsync($"api/v1/setups/{setup.Id()}").CodeAsync(HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task TrackPlansPanelsAndElements()
    {
        var (_, plan) = await CreateLibraryAndPlanAsync();
        var panel = await Client.PostAsJsonAsync($"api/v1/track-plans/{plan}/panels", new TrackPanelRequest("Station", "", "", 1)).ReadAsync(HttpStatusCode.Created);
        var turnout = await Client.PostAsJsonAsync($"api/v1/track-plans/{plan}/accessories",
            new AccessoryRequest("W1", AccessoryType: "turnout", TurnoutType: "left", Addresses: [new AccessoryAddressDto(0, 5)])).ReadAsync(HttpStatusCode.Created);
        var light = await Client.PostAsJsonAsync($"api/v1/track-plans/{plan}/accessories",
            new AccessoryRequest("Lamp", AccessoryType: "light", Addresses: [new AccessoryAddressDto(0, 9)])).ReadAsync(HttpStatusCode.Created);
        var path = $"api/v1/track-panels/{panel.Id()}/elements";
        // A new panel has no elements. Its revision is read here and sent back with the first
        // save.
        var drawing = await Client.GetAsync(path).ReadAsync();
        Assert.Equal(0, drawing.GetProperty("elements").GetArrayLength());

        // Two elements with fresh ids; the second is bound to the turnout created above.
        TrackElementRequest[] elements = [new(Guid.NewGuid(), "straight", 0, 0), new(Guid.NewGuid(), "turnout", 2, 0, AccessoryId: turnout.Id())];
        // Saving with the revision just read succeeds and returns both elements; the next read
        // confirms they were stored.
        var saved = await Client.PutAsJsonAsync(path, new SaveTrackPanelRequest(drawing.GetProperty("revision").GetInt64(), elements)).ReadAsync();
        Assert.Equal(2, saved.GetProperty("elements").GetArrayLength());
        Assert.Equal(2, (await Client.GetAsync(path).ReadAsync()).GetProperty("elements").GetArrayLength());
        // A stale revision, and a turnout element bound to a light, are refused.
        Assert.Equal("panel_changed", await Client.PutAsJsonAsync(path, new SaveTrackPanelRequest(0, elements)).CodeAsync(HttpStatusCode.Conflict));
        // Uses the current revision so only the binding is wrong. The with expression copies the
        // turnout element and changes only its AccessoryId.
        Assert.Equal("track_binding", await Client.PutAsJsonAsync(path, new SaveTrackPanelRequest(saved.GetProperty("revision").GetInt64(),
            [elements[1] with { AccessoryId = light.Id() }])).CodeAsync(HttpStatusCode.BadRequest));

        // The panel is deleted before its plan.
        await Client.DeleteAsync($"api/v1/track-plans/{plan}/panels/{panel.Id()}").ReadAsync(HttpStatusCode.NoContent);
        await Client.DeleteAsync($"api/v1/track-plans/{plan}").ReadAsync(HttpStatusCode.NoContent);
    }

    [Fact]
    public async Task AccessoriesAndRoutes()
    {
        var (_, plan) = await CreateLibraryAndPlanAsync();
        var (_, otherPlan) = await CreateLibraryAndPlanAsync();
        // A three-way turnout is created with two addresses.
        var turnout = await Client.PostAsJsonAsync($"api/v1/track-plans/{plan}/accessories",
            new AccessoryRequest("W1", AccessoryType: "turnout", TurnoutType: "three-way", Addresses: [new AccessoryAddressDto(0, 11), new AccessoryAddressDto(1, 12)])).ReadAsync(HttpStatusCode.Created);
        // The allowed states must come back in this order for a three-way turnout.
        Assert.Equal(["straight", "diverging-left", "diverging-right"], turnout.GetProperty("allowedStates").EnumerateArray().Select(value => value.GetString()));
        var signal = await Client.PostAsJsonAsync($"api/v1/track-plans/{plan}/accessories",
            new AccessoryRequest("S1", AccessoryType: "signal", Addresses: [new AccessoryAddressDto(0, 20)], SignalAspectCount: 3)).ReadAsync(HttpStatusCode.Created);
        // Created in the other plan, so a route on the first plan can use it only to test the
        // binding refusal.
        var foreign = await Client.PostAsJsonAsync($"api/v1/track-plans/{otherPlan}/accessories",
            new AccessoryRequest("X", AccessoryType: "relay", Addresses: [new AccessoryAddressDto(0, 30)])).ReadAsync(HttpStatusCode.Created);
        var updated = await Client.PutAsJsonAsync($"api/v1/accessories/{signal.Id()}",
            new AccessoryRequest("S1 renamed", AccessoryType: "signal", Addresses: [new AccessoryAddressDto(0, 20)], SignalAspectCount: 3)).ReadAsync();
        // The update carries no plan, yet the accessory stays in its original plan.
        Assert.Equal(plan, updated.GetProperty("trackPlanId").GetGuid());
        // Exactly two accessories belong to this plan; the foreign one belongs to the other plan.
        Assert.Equal(2, (await Client.GetAsync($"api/v1/track-plans/{plan}/accessories").ReadAsync()).GetArrayLength());

        // The signal step has sequence 2 and the turnout step sequence 1, listed in the opposite
        // order.
        var route = await Client.PostAsJsonAsync($"api/v1/track-plans/{plan}/accessory-routes", new AccessoryRouteRequest("Entry", "", 0,
            [new AccessoryRouteStepRequest(signal.Id(), "slow", 2), new AccessoryRouteStepRequest(turnout.Id(), "diverging-left", 1)], ButtonColor: "#00aa00")).ReadAsync(HttpStatusCode.Created);
        // The colour is sent in lower case and stored in upper case.
        Assert.Equal("#00AA00", route.GetProperty("buttonColor").GetString());
        // Commands come back ordered by sequence, so the turnout (1) comes before the signal (2),
        // unlike the request order.
        Assert.Equal([turnout.Id(), signal.Id()], route.GetProperty("commands").EnumerateArray().Select(step => step.GetProperty("accessoryId").GetGuid()));
        Assert.Single((await Client.GetAsync($"api/v1/track-plans/{plan}/accessory-routes").ReadAsync()).EnumerateArray());

        // A position the accessory lacks, an accessory of another plan, and repeated sequences are refused.
        Assert.Equal("validation", await Client.PutAsJsonAsync($"api/v1/accessory-routes/{route.Id()}", new AccessoryRouteRequest("Entry", "", 0,
            [new AccessoryRouteStepRequest(signal.Id(), "shunting", 1)])).CodeAsync(HttpStatusCode.BadRequest));
        // An accessory from another plan is refused with route_binding rather than a validation
        // error.
        Assert.Equal("route_binding", await Client.PutAsJsonAsync($"api/v1/accessory-routes/{route.Id()}", new AccessoryRouteRequest("Entry", "", 0,
            [new AccessoryRouteStepRequest(foreign.Id(), "on", 1)])).CodeAsync(HttpStatusCode.BadRequest));
        Assert.Equal("validation", await Client.PutAsJsonAsync($"api/v1/accessory-routes/{route.Id()}", new AccessoryRouteRequest("Entry", "", 0,
            [new AccessoryRouteStepRequest(signal.Id(), "stop", 1), new AccessoryRouteStepRequest(turnout.Id(), "straight", 1)])).CodeAsync(HttpStatusCode.BadRequest));

        // The route is deleted before the accessory it refers to.
        await Client.DeleteAsync($"api/v1/accessory-routes/{route.Id()}").ReadAsync(HttpStatusCode.NoContent);
        await Client.DeleteAsync($"api/v1/accessories/{turnout.Id()}").ReadAsync(HttpStatusCode.NoContent);
        Assert.Equal("not_found", await Client.GetAsync($"api/v1/accessories/{turnout.Id()}").CodeAsync(HttpStatusCode.NotFound));
        // An unknown plan id returns not_found rather than an empty list.
        Assert.Equal("not_found", await Client.GetAsync($"api/v1/track-plans/{Guid.NewGuid()}/accessories").CodeAsync(HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task DigitalSystemsSetupAssignmentAndBindings()
    {
        var (library, plan) = await CreateLibraryAndPlanAsync();
        var setup = await Client.PostAsJsonAsync("api/v1/setups", new SetupRequest(Api.Unique("Setup"), "", "", library, plan)).ReadAsync(HttpStatusCode.Created);
        // Registers a digital system with a connection host and port.
        var system = await Client.PostAsJsonAsync("api/v1/digital-systems", new DigitalSystemRequest(Api.Unique("Z21"), "", null, "z21-lan", Guid.NewGuid(),
            ConnectionHost: "127.0.0.1", ConnectionPort: 21105)).ReadAsync(HttpStatusCode.Created);
        // Assigns the system to the setup with two roles; the response lists the roles in the
        // order they were sent.
        var assigned = await Client.PutAsJsonAsync($"api/v1/setups/{setup.Id()}/digital-systems",
            new[] { new SetupDigitalSystemRequest(system.Id(), ["locomotive-control", "track-power"]) }).ReadAsync();
        Assert.Equal(["locomotive-control", "track-power"], assigned[0].GetProperty("roles").EnumerateArray().Select(role => role.GetString()));
        // The "programming" role is refused for this system as a validation error.
        Assert.Equal("validation", await Client.PutAsJsonAsync($"api/v1/setups/{setup.Id()}/digital-systems",
            new[] { new SetupDigitalSystemRequest(system.Id(), ["programming"]) }).CodeAsync(HttpStatusCode.BadRequest));

        var locomotive = await Client.PostAsJsonAsync($"api/v1/rolling-stock-libraries/{library}/locomotives", new LocomotiveRequest { Name = "BR 50" }).ReadAsync(HttpStatusCode.Created);
        var bindingPath = $"api/v1/locomotives/{locomotive.Id()}/digital-bindings/{system.Id()}";
        // No binding exists before the PUT, so the GET returns 404.
        await Client.GetAsync(bindingPath).ReadAsync(HttpStatusCode.NotFound);
        // The PUT creates the binding and returns it; the GET that follows must show the same
        // address.
        var binding = await Client.PutAsJsonAsync(bindingPath, new LocomotiveDigitalBindingRequest("dcc", 50, 28)).ReadAsync();
        Assert.Equal(50, binding.GetProperty("address").GetInt32());
        Assert.Equal(50, (await Client.GetAsync(bindingPath).ReadAsync()).GetProperty("address").GetInt32());
        // After the delete, the binding is gone and reads return 404 again.
        await Client.DeleteAsync(bindingPath).ReadAsync(HttpStatusCode.NoContent);
        await Client.GetAsync(bindingPath).ReadAsync(HttpStatusCode.NotFound);

        var accessory = await Client.PostAsJsonAsync($"api/v1/track-plans/{plan}/accessories",
            new AccessoryRequest("W9", AccessoryType: "turnout", TurnoutType: "right", Addresses: [new AccessoryAddressDto(0, 9)])).ReadAsync(HttpStatusCode.Created);
        // Binds two turnout states to output commands; both mappings must be stored.
        var accessoryBinding = await Client.PutAsJsonAsync($"api/v1/accessories/{accessory.Id()}/digital-bindings/{system.Id()}", new AccessoryDigitalBindingRequest(
            [new AccessoryStateDigitalMappingDto("straight", [new DigitalOutputCommandDto(9, true)]), new AccessoryStateDigitalMappingDto("diverging", [new DigitalOutputCommandDto(9, false)])])).ReadAsync();
        Assert.Equal(2, accessoryBinding.GetProperty("stateMappings").GetArrayLength());

        // Disabling the system returns it with enabled set to false.
        var disabled = await Client.PutAsJsonAsync($"api/v1/digital-systems/{system.Id()}/enabled", new DigitalSystemEnabledRequest(false)).ReadAsync();
        Assert.False(disabled.GetProperty("enabled").GetBoolean());
    }
}
