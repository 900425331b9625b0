using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Domain;

namespace PelroVik.Server.Services;

public static class FunctionTemplateEndpoints
{
    public static void MapFunctionTemplates(this RouteGroupBuilder api)
    {
        api.MapGet("/function-templates", async (FunctionTemplateService service, CancellationToken ct) => (await service.ListAsync(ct)).Select(ToDto).ToArray());
        api.MapGet("/function-templates/{id:guid}", async (Guid id, FunctionTemplateService service, CancellationToken ct) => ToDto(await service.GetAsync(id, ct)));
        api.MapPost("/function-templates", async (FunctionTemplateRequest request, FunctionTemplateService service, CancellationToken ct) =>
        {
            // A null id and revision tell SaveAsync to create; the Location header is built from
            // the new template's id.
            var created = ToDto(await service.SaveAsync(null, null, ToDomain(request), ct));
            return Results.Created($"/api/v1/function-templates/{created.Id}", created);
        });
        api.MapPut("/function-templates/{id:guid}", async (Guid id, FunctionTemplateRequest request, FunctionTemplateService service, CancellationToken ct) => ToDto(await service.SaveAsync(id, request.ExpectedRevision, ToDomain(request), ct)));
        // expectedRevision is not part of the route, so minimal APIs bind it from the query
        // string.
        api.MapDelete("/function-templates/{id:guid}", async (Guid id, Guid expectedRevision, FunctionTemplateService service, CancellationToken ct) => { await service.DeleteAsync(id, expectedRevision, ct); return Results.NoContent(); });
        // Language and the optional FunctionNumbers come from the body; the functions ApplyAsync
        // returns are mapped to DTOs.
        api.MapPost("/locomotives/{id:guid}/functions/from-template", async (Guid id, ApplyFunctionTemplateRequest request, FunctionTemplateService service, CancellationToken ct) => (await service.ApplyAsync(id, request.TemplateId, request.ExpectedRevision, request.Language, ct, request.FunctionNumbers)).Select(RollingStockMapping.ToDto).ToArray());
    }

    private static FunctionTemplateData ToDomain(FunctionTemplateRequest request)
    {
        // A missing list or any null entry is rejected before mapping, so the Select below never
        // touches a null function; each Mode string is parsed into FunctionMode.
        if (request.Functions is null || request.Functions.Any(f => f is null)) throw new ContentValidationException("Functions are required.");
        return new(request.Name, request.NameEn, request.Manufacturer, request.Description, request.DescriptionEn, request.SourceUrl,
            request.Functions.Select(f => new TemplateFunctionData(f.FunctionNumber, f.Name, f.NameEn, f.IconKey, RollingStockValues.Parse<FunctionMode>(f.Mode), f.SortOrder)).ToArray());
    }

    /// <summary>
    /// The DTO reuses the request shape with ExpectedRevision set to the current revision, so a
    /// client can edit it and send it straight back as an update; Mode is turned back into its key.
    /// </summary>
    private static FunctionTemplateDto ToDto(FunctionTemplate value) => new(value.Id, value.Revision, new()
    {
        Name = value.Data.Name, NameEn = value.Data.NameEn, Manufacturer = value.Data.Manufacturer,
        Description = value.Data.Description, DescriptionEn = value.Data.DescriptionEn, SourceUrl = value.Data.SourceUrl, ExpectedRevision = value.Revision,
        Functions = value.Data.Functions.Select(f => new TemplateFunctionRequest { FunctionNumber = f.FunctionNumber, Name = f.Name, NameEn = f.NameEn, IconKey = f.IconKey, Mode = RollingStockValues.Key(f.Mode), SortOrder = f.SortOrder }).ToList()
    }, value.CreatedAtUtc, value.UpdatedAtUtc);
}
