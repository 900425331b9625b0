/*
 * Shapes function-template requests and responses: a template request holds names, metadata and
 * numbered functions, and the same type is reused as the Data of the stored DTO beside its Id,
 * Revision and UTC timestamps; applying a template names its Id, a revision and a language.
 */
namespace PelroVik.Contracts;

public sealed record TemplateFunctionRequest
{
    public int FunctionNumber { get; set; }
    public string Name { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string IconKey { get; set; } = "generic";
    public string Mode { get; set; } = "toggle";
    public int SortOrder { get; set; }
}

public sealed record FunctionTemplateRequest
{
    public string Name { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Description { get; set; } = "";
    public string DescriptionEn { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public List<TemplateFunctionRequest> Functions { get; set; } = [];
    /// <summary>
    /// Nullable here, whereas ApplyFunctionTemplateRequest always carries a revision.
    /// </summary>
    public Guid? ExpectedRevision { get; set; }
}

public sealed record FunctionTemplateDto(
    Guid Id,
    Guid Revision,
    FunctionTemplateRequest Data,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

public sealed record ApplyFunctionTemplateRequest(
    Guid TemplateId,
    Guid ExpectedRevision,
    string Language,
    IReadOnlyList<int>? FunctionNumbers = null);
