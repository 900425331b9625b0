/*
 * Round-trips each repository family against one seeded MariaDB database shared by the whole
 * class. It covers locomotives with decoders and functions, setups and the active setup, track
 * plans with panels, elements and accessories, and digital systems with setup roles and bindings.
 * It also covers roster import, users and sessions, and the error codes that database constraints
 * map to. Tests rely on the seeded rollmaterial library, bahnhof plan, start setup, Lok 3 and
 * Admin user. Most of them delete what they create, so the others still see the seed.
 */
using PelroVik.Application;
using PelroVik.Domain;

namespace PelroVik.Infrastructure.MariaDb.Tests;

public sealed class RoundTripDatabase() : SeededDatabase("round_trips");

/// <summary>One round trip per repository family, through the Application services where there is one.</summary>
public sealed class RoundTripTests(RoundTripDatabase fixture) : IClassFixture<RoundTripDatabase>
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets fresh Services over the same fixture
    /// database.
    /// </summary>
    private readonly Services s = new(fixture.Database.Factory);
    private readonly CancellationToken ct = CancellationToken.None;

    /// <summary>
    /// The seeded library is found by slug, so libraries that other tests add do not matter.
    /// </summary>
    private async Task<Guid> LibraryAsync() => (await s.Libraries.ListAsync(ct)).Single(l => l.Library.Metadata.Slug == "rollmaterial").Library.Id;

    [Fact]
    public async Task Locomotive_with_decoder_and_functions()
    {
        var service = s.RollingStock();
        var library = await LibraryAsync();
        // A null id makes SaveAsync create a new locomotive.
        var id = (await service.SaveAsync(null, library, new LocomotiveData("BR 218 128-2", Manufacturer: "Märklin", LengthMm: 189,
            LocomotiveType: LocomotiveType.Diesel, Scale: "h0"), ct)).Locomotive.Id;
        await service.SaveDecoderAsync(id, new DecoderData("ESU", "LokSound 5", DecoderProtocol.Mfx, 18, 128), ct);
        await service.SaveFunctionAsync(id, null, new FunctionData(0, "Licht", IconKey: "light"), ct);
        await service.SaveFunctionAsync(id, null, new FunctionData(2, "Horn", IconKey: "horn", Mode: FunctionMode.Momentary, SortOrder: 1), ct);

        // Search "218" matches the name, and the type filter must agree as well.
        var page = await service.ListAsync(library, new LocomotiveQuery(Search: "218", LocomotiveType: LocomotiveType.Diesel), ct);
        var summary = Assert.Single(page.Items);
        // DecoderProtocol.Mfx is read back as "mfx", together with address 18.
        Assert.Equal(("Märklin", 189, "h0", "mfx", 18), (summary.Locomotive.Data.Manufacturer, summary.Locomotive.Data.LengthMm,
            summary.Locomotive.Data.Scale, summary.DecoderProtocol, summary.DecoderAddress));
        Assert.Equal("LokSound 5", (await service.GetDecoderAsync(id, ct))!.Data.Model);
        // Functions come back ordered by number. Function 0 was saved without a Mode and reads
        // back as Toggle.
        Assert.Equal([(0, FunctionMode.Toggle), (2, FunctionMode.Momentary)],
            (await service.ListFunctionsAsync(id, ct)).Select(f => (f.Data.FunctionNumber, f.Data.Mode)));
        // Reusing function number 2 under another name is refused with duplicate_function.
        var duplicate = await Assert.ThrowsAsync<ContentException>(() => service.SaveFunctionAsync(id, null, new FunctionData(2, "Pfeife", IconKey: "horn"), ct));
        Assert.Equal("duplicate_function", duplicate.Code);

        // Deleting the locomotive also removes its decoder and its functions.
        await service.DeleteAsync(id, ct);
        Assert.Equal("not_found", (await Assert.ThrowsAsync<ContentException>(() => service.GetAsync(id, ct))).Code);
        Assert.Null(await s.Stock.GetDecoderAsync(id, ct));
        Assert.Empty(await s.Stock.ListFunctionsAsync(id, ct));
    }

    [Fact]
    public async Task Setup_and_active_setup()
    {
        var plan = (await s.Plans.ListAsync(ct)).Single(p => p.TrackPlan.Metadata.Slug == "bahnhof").TrackPlan.Id;
        // The slug is derived from the name as "abendbetrieb".
        var setup = await s.SetupService.SaveAsync(null, "Abendbetrieb", "", "Nur Bahnhof", await LibraryAsync(), plan, ct);
        Assert.Equal("abendbetrieb", setup.Setup.Metadata.Slug);
        Assert.Equal(("Nur Bahnhof", "bahnhof"), ((await s.SetupService.GetAsync(setup.Setup.Id, ct)).Setup.Metadata.Description, setup.TrackPlan.Slug));

        await s.Active.ActivateAsync(setup.Setup.Id, ct);
        // A new Services stands in for a restart: RestoreAsync reads the activation back from
        // storage. While a setup is active it cannot be deleted, and the delete fails with
        // active_setup.
        var restarted = new Services(fixture.Database.Factory).Active;
        await restarted.RestoreAsync(ct);
        Assert.Equal(setup.Setup.Id, restarted.SetupId);
        Assert.Equal("active_setup", (await Assert.ThrowsAsync<ContentException>(() => s.SetupService.DeleteAsync(setup.Setup.Id, ct))).Code);

        // Deactivating clears the store, and after that the delete succeeds.
        await s.Active.DeactivateAsync(ct);
        Assert.Null(await s.ActiveStore.ReadAsync(ct));
        await s.SetupService.DeleteAsync(setup.Setup.Id, ct);
        Assert.Null(await s.Setups.GetAsync(setup.Setup.Id, ct));
    }

    [Fact]
    public async Task Track_plan_with_panels_and_elements()
    {
        var plan = (await s.TrackPlans.SaveAsync(null, "Anlage Keller", "", "", ct)).TrackPlan.Id;
        // The panels get sort orders 0 and 1, which is why they list as oben, unten.
        var upper = await s.TrackPlans.SavePanelAsync(plan, null, "Oben", "oben", "", 0, ct);
        var lower = await s.TrackPlans.SavePanelAsync(plan, null, "Unten", "unten", "", 1, ct);
        var now = DateTimeOffset.UtcNow;
        var turnout = new Accessory(Guid.NewGuid(), plan, new AccessoryData("Weiche 5", "W5", "", AccessoryType.Turnout, TurnoutType.Left,
            [new AccessoryAddress(0, 5)]), now, now);
        await s.Accessories.SaveAsync(turnout, true, ct);
        // Only the type, x position, accessory and target vary. Every element sits on the upper
        // panel.
        TrackElement Element(TrackElementType type, double x, Guid? accessory = null, Guid? target = null) =>
            new(Guid.NewGuid(), upper.Id, type, x, 2, 0, 2, 2, 1, 0, accessory, null, target, new TrackElementConfiguration("", "normal"), now, now);

        // Saving against revision 1 returns revision 2. A second save still claiming revision 1 is
        // stale and fails with panel_changed.
        var drawing = await s.TrackElements.SaveAsync(upper.Id, 1, [Element(TrackElementType.Straight, 0),
            Element(TrackElementType.Turnout, 2, turnout.Id), Element(TrackElementType.Connector, 4, target: lower.Id)], ct);
        Assert.Equal(2, drawing.Revision);
        var read = await s.TrackElements.GetAsync(upper.Id, ct);
        Assert.Equal((2L, 3), (read.Revision, read.Elements.Count));
        Assert.Equal(turnout.Id, read.Elements.Single(e => e.ElementType == TrackElementType.Turnout).AccessoryId);
        Assert.Equal(["oben", "unten"], (await s.TrackPlans.GetAsync(plan, ct)).Panels.Select(p => p.Metadata.Slug));
        Assert.Equal("panel_changed", (await Assert.ThrowsAsync<ContentException>(() => s.TrackElements.SaveAsync(upper.Id, 1, [], ct))).Code);
        // The connector still points at the lower panel, and the turnout element at its accessory.
        Assert.Equal("referenced", (await Assert.ThrowsAsync<ContentException>(() => s.Accessories.DeleteAsync(turnout.Id, ct))).Code);

        // Deleting the plan also removes the upper panel's elements and the plan's accessory.
        await s.TrackPlans.DeleteAsync(plan, ct);
        Assert.Null(await s.Plans.GetAsync(plan, ct));
        Assert.Null(await s.Elements.GetAsync(upper.Id, ct));
        Assert.Null(await s.Accessories.GetAsync(turnout.Id, ct));
    }

    [Fact]
    public async Task Digital_system_with_setup_assignment_and_bindings()
    {
        var service = s.DigitalSystems;
        var setup = (await s.SetupService.GetBySlugAsync("start", ct)).Setup.Id;
        // The empty slug is derived from the name as "central-station-3". The connection host and
        // port are stored with the system.
        var system = await service.SaveAsync(null, new ContentMetadata("Central Station 3", "", ""), "marklin-can", Guid.NewGuid(), true, ct,
            connectionHost: "127.0.0.1", connectionPort: 15731);
        Assert.Equal(("central-station-3", "127.0.0.1", 15731), ((await service.GetAsync(system.Id, ct)).Metadata.Slug, system.ConnectionHost, system.ConnectionPort));

        // ReplaceSetupAsync sets the setup's whole assignment list to these (system, roles, index)
        // entries.
        await service.ReplaceSetupAsync(setup, [(system.Id, DigitalSystemRole.LocomotiveControl | DigitalSystemRole.TrackPower, 1)], ct);
        var assignment = Assert.Single(await service.ListSetupAsync(setup, ct));
        Assert.Equal((system.Id, DigitalSystemRole.LocomotiveControl | DigitalSystemRole.TrackPower, 1),
            (assignment.DigitalSystem.Id, assignment.Roles, assignment.SystemIndex));

        var locomotive = (await s.RollingStock().ListAsync(await LibraryAsync(), new LocomotiveQuery(Search: "Lok 3"), ct)).Items.Single().Locomotive.Id;
        // The binding is passed with empty ids and protocol "MFX". It reads back with the real
        // locomotive and system ids and protocol "mfx".
        await service.SaveLocomotiveBindingAsync(locomotive, system.Id, new LocomotiveDigitalBinding(Guid.Empty, Guid.Empty, "MFX", 3, 128, "mfx:0x4007"), ct);
        Assert.Equal(new LocomotiveDigitalBinding(locomotive, system.Id, "mfx", 3, 128, "mfx:0x4007"),
            await s.Systems.GetLocomotiveBindingAsync(locomotive, system.Id, ct));
        var accessory = (await s.Accessories.ListAsync((await s.Setups.GetAsync(setup, ct))!.Setup.TrackPlanId!.Value, ct))[0].Id;
        // No protocol is given for the accessory binding, and it reads back as "dcc". The mappings
        // come back as diverging, then straight, not in the order they were saved.
        await service.SaveAccessoryBindingAsync(accessory, system.Id, new AccessoryDigitalBinding(Guid.Empty, Guid.Empty,
            [new("straight", [new(1, true)]), new("diverging", [new(1, false)])], "w1"), ct);
        var binding = await s.Systems.GetAccessoryBindingAsync(accessory, system.Id, ct);
        Assert.Equal(("w1", "dcc"), (binding!.ExternalReference, binding.Protocol));
        Assert.Equal([("diverging", false), ("straight", true)], binding.StateMappings.Select(m => (m.State, Assert.Single(m.OutputCommands).Closed)));

        // Assigned to a setup, the system cannot go; once unassigned, it goes with its bindings.
        Assert.Equal("referenced", (await Assert.ThrowsAsync<ContentException>(() => service.DeleteAsync(system.Id, ct))).Code);
        // An empty list removes the assignment, and the system can then be deleted along with its
        // bindings.
        await service.ReplaceSetupAsync(setup, [], ct);
        await service.DeleteAsync(system.Id, ct);
        Assert.Null(await s.Systems.GetLocomotiveBindingAsync(locomotive, system.Id, ct));
        Assert.Null(await s.Systems.GetAccessoryBindingAsync(accessory, system.Id, ct));
    }

    [Fact]
    public async Task Roster_import_creates_then_merges_by_the_binding_reference()
    {
        var library = await LibraryAsync();
        var system = await s.DigitalSystems.SaveAsync(null, new ContentMetadata("CS2", "", ""), "marklin-can", Guid.NewGuid(), true, ct);
        var imports = new MariaDbRollingStockImportRepository(fixture.Database.Factory, TimeProvider.System);
        // Both sources share the external reference mfx:0x4010, so the matcher ties them to the
        // same target. Only the name and the horn mode change.
        RollingStockImportSource Source(string name, FunctionMode horn) => new("mfx:0x4010", name, 16, "mfx", 128, true, LocomotiveType.Electric,
            [new(0, "Licht", "Licht", "light", FunctionMode.Toggle), new(1, "Horn", "Horn", "horn", horn)]);
        RollingStockImportJob Job(RollingStockImportDecision decision) => new(Guid.NewGuid(), system.Id, library, DateTimeOffset.UtcNow, [decision]);

        // The "new" decision creates the locomotive. The favorite flag, the mfx decoder at address
        // 16, the reference and both functions carry over.
        var created = await imports.ApplyAsync(Job(new(Source("BR 103", FunctionMode.Toggle), "new", null)), ct);
        var id = Assert.Single(created.LocomotiveIds);
        var target = Assert.Single(await imports.ListTargetsAsync(library, system.Id, null, ct), t => t.Locomotive.Id == id);
        Assert.Equal(("BR 103", true, DecoderProtocol.Mfx, 16, "mfx:0x4010", 2), (target.Locomotive.Data.Name, target.Locomotive.Data.Favorite,
            target.Decoder.Protocol, target.Decoder.Address, target.Binding.ExternalReference, target.Functions.Count));

        var changed = Assert.Single(RollingStockImportMatcher.Match([Source("BR 103 113-7", FunctionMode.Momentary)],
            await imports.ListTargetsAsync(library, system.Id, null, ct)));
        // The renamed source with a momentary horn is found as "changed", with a proposed merge
        // onto the locomotive created above.
        Assert.Equal(("changed", "merge", id), (changed.State, changed.ProposedAction, changed.TargetLocomotiveId));
        var merged = await imports.ApplyAsync(Job(new(changed.Source, "merge", id)), ct);
        // The merge imports nothing new and updates that same locomotive.
        Assert.Equal((0, 1, id), (merged.Imported, merged.Merged, Assert.Single(merged.LocomotiveIds)));
        // After the merge, the same source matches the stored data exactly.
        Assert.Equal("matched", Assert.Single(RollingStockImportMatcher.Match([changed.Source],
            await imports.ListTargetsAsync(library, system.Id, null, ct))).State);
    }

    [Fact]
    public async Task Users_and_sessions()
    {
        var admin = Assert.Single(await s.Users.ListAsync(ct), u => u.Name == "Admin");
        var guest = await s.Users.SaveAsync(new WebUser(Guid.NewGuid(), "Gast", "hash", true, false, false), true, false, ct);
        Assert.Equal(guest, await s.Users.GetAsync(guest.Id, ct));

        var expires = DateTimeOffset.UtcNow.AddHours(1);
        // Only the call with 1 creates a session. The call with 2 returns false.
        Assert.True(await s.Users.CreateSessionAsync("token-1", guest.Id, 1, expires, ct));
        Assert.False(await s.Users.CreateSessionAsync("token-2", guest.Id, 2, expires, ct));
        Assert.Equal(guest.Id, (await s.Users.FindSessionAsync("token-1", DateTimeOffset.UtcNow, ct))?.Id);
        // Looking the token up after its expiry time finds no user.
        Assert.Null(await s.Users.FindSessionAsync("token-1", expires.AddSeconds(1), ct));

        // Saving a change raises Version to 2, and the token-1 session no longer resolves. Saving
        // the stale copy with version 1 then fails with conflict.
        var changed = await s.Users.SaveAsync(guest with { EditTrackPlans = true }, false, true, ct);
        Assert.Equal(2, changed.Version);
        Assert.Null(await s.Users.FindSessionAsync("token-1", DateTimeOffset.UtcNow, ct));
        Assert.Equal("conflict", (await Assert.ThrowsAsync<ContentException>(() => s.Users.SaveAsync(guest, false, false, ct))).Code);
        // The seeded Admin is the only administrator, so deleting it fails with
        // last_administrator.
        Assert.Equal("last_administrator", (await Assert.ThrowsAsync<ContentException>(() => s.Users.DeleteAsync(admin.Id, ct))).Code);

        await s.Users.DeleteAsync(guest.Id, ct);
        Assert.Null(await s.Users.GetAsync(guest.Id, ct));
    }

    [Theory]
    [InlineData("duplicate library slug", "duplicate_slug")]
    [InlineData("binding to a missing locomotive", "not_found")]
    [InlineData("library still used by a setup", "referenced")]
    public async Task Database_constraints_give_the_errors_the_services_map(string change, string code)
    {
        var now = DateTimeOffset.UtcNow;
        // Each row breaks one rule in the database. The slug rollmaterial is already taken, the
        // locomotive id is random, and the seeded start setup still uses the library. The services
        // report these as ContentException with the listed code.
        Func<Task> action = change switch
        {
            "duplicate library slug" => () => s.Libraries.SaveAsync(new RollingStockLibrary(Guid.NewGuid(), new("Zweite", "rollmaterial", ""), now, now), true, ct),
            "binding to a missing locomotive" => async () => await s.DigitalSystems.SaveLocomotiveBindingAsync(Guid.NewGuid(),
                (await s.DigitalSystems.SaveAsync(null, new ContentMetadata("Z21", "", ""), "z21-lan", Guid.NewGuid(), true, ct)).Id,
                new LocomotiveDigitalBinding(Guid.Empty, Guid.Empty, "dcc", 3, null), ct),
            _ => async () => await s.Libraries.DeleteAsync(await LibraryAsync(), ct)
        };
        Assert.Equal(code, (await Assert.ThrowsAsync<ContentException>(action)).Code);
    }
}
