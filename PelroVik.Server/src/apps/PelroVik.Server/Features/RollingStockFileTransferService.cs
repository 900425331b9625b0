/*
 * Maps the HTTP endpoints for rolling-stock file transfer under a route group scoped to one
 * library: the transferable fields, create/read/update/delete of transfer definitions, a
 * three-step import (inspect an upload, preview, apply), and export of a file built from a
 * definition. Each handler hands its route values and body to RollingStockFileTransferService,
 * which is resolved per request. Only inspect reads a raw multipart upload; it goes through
 * Upload, which enforces origin, size and form-shape rules before the file is buffered.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ExcelDataReader;
using Microsoft.AspNetCore.Http.Features;
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Domain;

namespace PelroVik.Server.Services;

public static class RollingStockFileTransferEndpoints
{
    public static void MapRollingStockFileTransferEndpoints(this WebApplication app)
    {
        // The guid constraint means a non-GUID library id matches no route in this group.
        var libraries = app.MapGroup("/api/v1/rolling-stock-libraries/{libraryId:guid}");

        libraries.MapGet("/transfer-fields", () => RollingStockFileTransferService.Fields());

        libraries.MapGet("/transfer-definitions", (Guid libraryId, RollingStockFileTransferService service, CancellationToken ct) =>
            service.ListDefinitionsAsync(libraryId, ct));

        // POST passes null as the definition id, while PUT passes the id from the route.
        libraries.MapPost("/transfer-definitions", (Guid libraryId, RollingStockTransferDefinitionRequest request, RollingStockFileTransferService service, CancellationToken ct) =>
            service.SaveDefinitionAsync(libraryId, null, request, ct));

        libraries.MapPut("/transfer-definitions/{definitionId:guid}", (Guid libraryId, Guid definitionId, RollingStockTransferDefinitionRequest request, RollingStockFileTransferService service, CancellationToken ct) =>
            service.SaveDefinitionAsync(libraryId, definitionId, request, ct));

        libraries.MapDelete("/transfer-definitions/{definitionId:guid}", async (Guid libraryId, Guid definitionId, RollingStockFileTransferService service, CancellationToken ct) =>
        {
            await service.DeleteDefinitionAsync(libraryId, definitionId, ct);
            return Results.NoContent();
        });

        libraries.MapPost("/file-import/inspect", async (Guid libraryId, HttpContext context, RollingStockFileTransferService service, CancellationToken ct) =>
        {
            var file = await Upload(context, ct);
            // The whole upload is copied into a byte array, so memory use per request is bounded
            // only by the size checks in Upload.
            await using var source = file.OpenReadStream();
            using var memory = new MemoryStream();
            await source.CopyToAsync(memory, ct);
            return await service.InspectAsync(libraryId, file.FileName, memory.ToArray(), ct);
        });

        libraries.MapPost("/file-import/preview", (Guid libraryId, RollingStockFilePreviewRequest request, RollingStockFileTransferService service, CancellationToken ct) =>
            service.PreviewAsync(libraryId, request, ct));

        libraries.MapPost("/file-import/apply", (Guid libraryId, RollingStockFileApplyRequest request, RollingStockFileTransferService service, CancellationToken ct) =>
            service.ApplyAsync(libraryId, request, ct));

        libraries.MapGet("/file-export/{definitionId:guid}", async (Guid libraryId, Guid definitionId, RollingStockFileTransferService service, CancellationToken ct) =>
        {
            var exported = await service.ExportAsync(libraryId, definitionId, ct);
            return Results.File(exported.File.Bytes, exported.File.ContentType, exported.FileName);
        });
    }

    private static async Task<IFormFile> Upload(HttpContext context, CancellationToken cancellationToken)
    {
        // Only a header equal to "cross-site" is rejected; requests without the header pass this
        // check.
        if (context.Request.Headers["Sec-Fetch-Site"] == "cross-site")
        {
            throw new ContentException(403, "request_failed", "Cross-site uploads are not accepted.");
        }

        // The extra 65536 bytes on each limit below leave room for multipart boundaries and part
        // headers on top of the file itself.
        const int maximum = RollingStockFileTransferService.MaximumFileBytes;
        // A missing Content-Length, as with chunked bodies, skips this early check and leaves
        // enforcement to the limits below.
        if (context.Request.ContentLength is > maximum + 65536)
        {
            throw new ContentException(413, "file_import_too_large", "The uploaded file is too large.");
        }

        // The body-size feature becomes read-only once reading has started; in that case only the
        // form options limit applies.
        if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limits)
        {
            limits.MaxRequestBodySize = maximum + 65536;
        }

        if (!context.Request.HasFormContentType)
        {
            throw new ContentValidationException("Use multipart/form-data with a file field.");
        }

        IFormCollection form;
        try
        {
            // ValueCountLimit caps the number of form entries, and MultipartHeadersLengthLimit
            // caps the size of each part's headers.
            form = await context.Request.ReadFormAsync(new FormOptions
            {
                MultipartBodyLengthLimit = maximum + 65536,
                ValueCountLimit = 4,
                MultipartHeadersLengthLimit = 8192
            }, cancellationToken);
        }
        catch (InvalidDataException)
        {
            // Malformed multipart bodies and exceeded form limits both surface as
            // InvalidDataException and become the same 400 response.
            throw new ContentException(400, "file_import_invalid", "Invalid multipart upload or upload limit exceeded.");
        }

        // Non-file form values are not inspected; only the file count and field name are checked.
        if (form.Files.Count != 1 || form.Files[0].Name != "file")
        {
            throw new ContentValidationException("Provide exactly one file field.");
        }

        // The earlier limits include the framing allowance, so this compares the file's own length
        // against the exact maximum.
        if (form.Files[0].Length > maximum)
        {
            throw new ContentException(413, "file_import_too_large", "The uploaded file is too large.");
        }

        return form.Files[0];
    }
}
