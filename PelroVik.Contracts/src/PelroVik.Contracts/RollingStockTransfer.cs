/*
 * Contracts for moving rolling stock through archives, in two flows that each end with an apply
 * request holding only a preview id. The import flow sends the archive and gets back a PreviewId
 * with a protected setup reference and a warning, then applies by PreviewId. The file flow first
 * inspects, then previews with the InspectionId, the archive and an optional definition choice,
 * and then applies. Transfer definitions list, per source, which fields may be transferred.
 */
namespace PelroVik.Contracts;

public sealed class RollingStockImportPreviewRequest
{
    /// <summary>
    /// The archive bytes as base64 text, which makes the body about a third larger: a 3 MB archive
    /// travels as a 4 MB string.
    /// </summary>
    public string ArchiveBase64 { get; set; } = string.Empty;
}

public sealed class RollingStockImportPreviewDto
{
    public Guid PreviewId { get; set; }
    public Guid ProtectedSetupReferenceId { get; set; }
    public string Warning { get; set; } = string.Empty;
}

public sealed class RollingStockImportApplyRequest
{
    public Guid PreviewId { get; set; }
}

public sealed class RollingStockImportResultDto
{
    public Guid RollingStockLibraryId { get; set; }
    public Guid ProtectedSetupReferenceId { get; set; }
    public int Locomotives { get; set; }
    public int Wagons { get; set; }
    public int DigitalSystems { get; set; }
}

public sealed class RollingStockTransferDefinitionRequest
{
    public string Source { get; set; } = string.Empty;
    public string[] TransferableFields { get; set; } = [];
}

public sealed class RollingStockTransferDefinitionDto
{
    public Guid Id { get; set; }
    public string Source { get; set; } = string.Empty;
    public string[] TransferableFields { get; set; } = [];
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}

public sealed class RollingStockTransferFieldDto
{
    public string Field { get; set; } = string.Empty;
    public bool Transferable { get; set; }
    public string Scope { get; set; } = string.Empty;
}

public sealed class RollingStockFileInspectionDto
{
    public Guid InspectionId { get; set; }
    public Guid DetectedDefinitionId { get; set; }
    public Guid[] MatchingDefinitionIds { get; set; } = [];
    /// <summary>
    /// Null when no definition was chosen, unlike DetectedDefinitionId, which is a plain Guid and
    /// reads Guid.Empty when absent.
    /// </summary>
    public Guid? SelectedDefinitionId { get; set; }
    public RollingStockTransferFieldDto[] Fields { get; set; } = [];
}

public sealed class RollingStockFilePreviewRequest
{
    public Guid InspectionId { get; set; }
    public string ArchiveBase64 { get; set; } = string.Empty;
    public Guid? SelectedDefinitionId { get; set; }
}

public sealed class RollingStockFilePreviewDto
{
    public Guid PreviewId { get; set; }
    public Guid DefinitionUsed { get; set; }
    public int Locomotives { get; set; }
    public int Wagons { get; set; }
    public int DigitalSystems { get; set; }
}

public sealed class RollingStockFileApplyRequest
{
    public Guid PreviewId { get; set; }
}
