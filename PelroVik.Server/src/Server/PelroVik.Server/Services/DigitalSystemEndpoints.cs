/*
 * Exposes minimal-API HTTP routes for digital systems, their assignment to setups, and locomotive
 * and accessory digital bindings. Each handler turns request records into domain values and calls
 * DigitalSystemService, or the repository directly for binding reads and deletes. The ToDto
 * overloads then map the results back to contract records. Role flags cross the wire as kebab-case
 * strings, so Roles and ParseRoles must stay exact inverses for the four known roles.
 */
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Domain;

namespace PelroVik.Server.Services;

public static class DigitalSystemEndpoints
{
    /// <summary>
    /// Registers every route on the given app; call it once at startup, because mapping the same
    /// pattern twice would make those requests ambiguous.
    /// </summary>
    public static void MapDigitalSystemEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/v1/digital-systems");
        group.MapGet("/", async (DigitalSystemService service, CancellationToken ct) =>
            (await service.ListAsync(ct)).Select(ToDto));
        group.MapGet("/{id:guid}", async (Guid id, DigitalSystemService service, CancellationToken ct) =>
            ToDto(await service.GetAsync(id, ct)));
        group.MapPost("/", async (DigitalSystemRequest request, DigitalSystemService service, CancellationToken ct) =>
        {
            // A null id tells SaveAsync to create a new system rather than update one. Missing
            // name, slug or description are passed as empty strings, never null.
            var value = await service.SaveAsync(null, new ContentMetadata(request.Name ?? "", request.Slug ?? "", request.Description ?? ""),
                request.Type, request.AdapterId, request.Enabled, ct, request.TurnoutCommandIntervalMs, request.ConnectionHost, request.ConnectionPort, request.ControlPolicy);
            var dto = ToDto(value);
            // The Location URI uses the id from the saved result, since the request carries no id.
            return Results.Created($"/api/v1/digital-systems/{dto.Id}", dto);
        });
        // Same SaveAsync call as the create route, but with the route id, so an existing system is
        // updated.
        group.MapPut("/{id:guid}", async (Guid id, DigitalSystemRequest request, DigitalSystemService service, CancellationToken ct) =>
            ToDto(await service.SaveAsync(id, new ContentMetadata(request.Name ?? "", request.Slug ?? "", request.Description ?? ""),
                request.Type, request.AdapterId, request.Enabled, ct, request.TurnoutCommandIntervalMs, request.ConnectionHost, request.ConnectionPort, request.ControlPolicy)));
        // Partial updates that change only the turnout command interval or the enabled flag,
        // leaving the other fields untouched.
        group.MapPut("/{id:guid}/turnout-command-interval", async (Guid id, TurnoutCommandIntervalRequest request, DigitalSystemService service, CancellationToken ct) =>
            ToDto(await service.SetTurnoutCommandIntervalAsync(id, request.TurnoutCommandIntervalMs, ct)));
        group.MapPut("/{id:guid}/enabled", async (Guid id, DigitalSystemEnabledRequest request, DigitalSystemService service, CancellationToken ct) =>
            ToDto(await service.SetEnabledAsync(id, request.Enabled, ct)));
        group.MapDelete("/{id:guid}", async (Guid id, DigitalSystemService service, CancellationToken ct) =>
        {
            await service.DeleteAsync(id, ct);
            return Results.NoContent();
        });

        // Setup-scoped routes sit outside the group because their prefix starts at /setups.
        app.MapGet("/api/v1/setups/{setupId:guid}/digital-systems", async (Guid setupId, DigitalSystemService service, CancellationToken ct) =>
            (await service.ListSetupAsync(setupId, ct)).Select(ToDto));
        // The PUT body is the full list of assignments for the setup, which ReplaceSetupAsync
        // takes as replacing the current set. Each entry's role strings are folded into one flag
        // value first, so one unknown role rejects the whole request before anything is saved.
        app.MapPut("/api/v1/setups/{setupId:guid}/digital-systems", async (Guid setupId, SetupDigitalSystemRequest[] request, DigitalSystemService service, CancellationToken ct) =>
            (await service.ReplaceSetupAsync(
                setupId,
                request.Select(value => (value.DigitalSystemId, ParseRoles(value.Roles), value.SystemIndex)).ToArray(),
                ct)).Select(ToDto));

        // Binding reads go straight to the repository and return 404 when no binding exists for
        // that locomotive and system pair.
        app.MapGet("/api/v1/locomotives/{locomotiveId:guid}/digital-bindings/{systemId:guid}", async (Guid locomotiveId, Guid systemId, IDigitalSystemRepository repository, CancellationToken ct) =>
            await repository.GetLocomotiveBindingAsync(locomotiveId, systemId, ct) is { } binding
                ? Results.Ok(ToDto(binding))
                : Results.NotFound());
        // The binding's ids come from the route, not the body, so a request cannot save a binding
        // under another locomotive or system.
        app.MapPut("/api/v1/locomotives/{locomotiveId:guid}/digital-bindings/{systemId:guid}", async (Guid locomotiveId, Guid systemId, LocomotiveDigitalBindingRequest request, DigitalSystemService service, CancellationToken ct) =>
            ToDto(await service.SaveLocomotiveBindingAsync(locomotiveId, systemId,
                new LocomotiveDigitalBinding(locomotiveId, systemId, request.Protocol, request.Address, request.SpeedSteps, request.ExternalReference), ct)));
        // Deletes skip the service but still run inside ContentMutation.RunAsync.
        app.MapDelete("/api/v1/locomotives/{locomotiveId:guid}/digital-bindings/{systemId:guid}", async (Guid locomotiveId, Guid systemId, IDigitalSystemRepository repository, ContentMutation mutations, CancellationToken ct) =>
        {
            await mutations.RunAsync(() => repository.DeleteLocomotiveBindingAsync(locomotiveId, systemId, ct), ct);
            return Results.NoContent();
        });

        app.MapGet("/api/v1/accessories/{accessoryId:guid}/digital-bindings/{systemId:guid}", async (Guid accessoryId, Guid systemId, IDigitalSystemRepository repository, CancellationToken ct) =>
            await repository.GetAccessoryBindingAsync(accessoryId, systemId, ct) is { } binding
                ? Results.Ok(ToDto(binding))
                : Results.NotFound());
        // Rebuilds the nested state-to-output-command mappings as domain arrays before saving.
        app.MapPut("/api/v1/accessories/{accessoryId:guid}/digital-bindings/{systemId:guid}", async (Guid accessoryId, Guid systemId, AccessoryDigitalBindingRequest request, DigitalSystemService service, CancellationToken ct) =>
            ToDto(await service.SaveAccessoryBindingAsync(accessoryId, systemId,
                new AccessoryDigitalBinding(accessoryId, systemId,
                    request.StateMappings.Select(mapping => new AccessoryStateDigitalMapping(
                        mapping.State,
                        mapping.OutputCommands.Select(command => new DigitalOutputCommand(command.Address, command.Closed, command.Active)).ToArray()
                    )).ToArray(), request.ExternalReference, request.Protocol), ct)));
        app.MapDelete("/api/v1/accessories/{accessoryId:guid}/digital-bindings/{systemId:guid}", async (Guid accessoryId, Guid systemId, IDigitalSystemRepository repository, ContentMutation mutations, CancellationToken ct) =>
        {
            await mutations.RunAsync(() => repository.DeleteAccessoryBindingAsync(accessoryId, systemId, ct), ct);
            return Results.NoContent();
        });
    }

    public static DigitalSystemDto ToDto(DigitalSystem value) => new(value.Id, value.Metadata.Name,
        value.Metadata.Slug, value.Metadata.Description, value.Type, value.AdapterId, value.Enabled,
        value.CreatedAtUtc, value.UpdatedAtUtc, value.TurnoutCommandIntervalMs, value.ConnectionHost, value.ConnectionPort, value.ControlPolicy);

    /// <summary>
    /// Role flags become a string array here, the same strings ParseRoles accepts.
    /// </summary>
    public static SetupDigitalSystemDto ToDto(SetupDigitalSystem value) => new(value.SetupId,
        ToDto(value.DigitalSystem), Roles(value.Roles), value.SystemIndex);

    public static LocomotiveDigitalBindingDto ToDto(LocomotiveDigitalBinding value) => new(
        value.LocomotiveId, value.DigitalSystemId, value.Protocol, value.Address, value.SpeedSteps, value.ExternalReference);

    public static AccessoryDigitalBindingDto ToDto(AccessoryDigitalBinding value) => new(
        value.AccessoryId, value.DigitalSystemId,
        value.StateMappings.Select(mapping => new AccessoryStateDigitalMappingDto(
            mapping.State,
            mapping.OutputCommands.Select(command => new DigitalOutputCommandDto(command.Address, command.Closed, command.Active)).ToArray()
        )).ToArray(), value.ExternalReference, value.Protocol);

    /// <summary>
    /// HasFlag(None) is true for any value, so None is filtered out explicitly. Order follows the
    /// enum's declared values, for example LocomotiveControl|Feedback gives ["locomotive-control",
    /// "feedback"]. Any set role without a string mapping throws InvalidOperationException.
    /// </summary>
    private static string[] Roles(DigitalSystemRole roles) => Enum.GetValues<DigitalSystemRole>()
        .Where(role => role != DigitalSystemRole.None && roles.HasFlag(role))
        .Select(role => role switch
        {
            DigitalSystemRole.LocomotiveControl => "locomotive-control",
            DigitalSystemRole.AccessoryControl => "accessory-control",
            DigitalSystemRole.Feedback => "feedback",
            DigitalSystemRole.TrackPower => "track-power",
            _ => throw new InvalidOperationException()
        }).ToArray();

    /// <summary>
    /// ORs each string into a flag set. An empty list yields None, and duplicates are harmless, for
    /// example ["feedback", "track-power", "feedback"] gives Feedback|TrackPower. A null list or an
    /// unknown string throws ContentValidationException.
    /// </summary>
    private static DigitalSystemRole ParseRoles(IReadOnlyList<string> roles)
    {
        if (roles is null) throw new ContentValidationException("Roles are required.");
        var result = DigitalSystemRole.None;
        foreach (var role in roles)
        {
            result |= role switch
            {
                "locomotive-control" => DigitalSystemRole.LocomotiveControl,
                "accessory-control" => DigitalSystemRole.AccessoryControl,
                "feedback" => DigitalSystemRole.Feedback,
                "track-power" => DigitalSystemRole.TrackPower,
                _ => throw new ContentValidationException("Unknown digital-system role.")
            };
        }
        return result;
    }
}
