/*
 * Records for importing and transferring rolling stock. A preview request with raw data returns
 * section names and counts per category. An apply request repeats the data with create flags and
 * returns insert, update, skip, missing and image counts plus error texts. Transfer definitions
 * store a format description as named string fields. A file-based path mirrors this: it inspects a
 * named file, previews it with standard and plain counts, and applies it.
 */
using System.Reflection;
using System.Text.Json;

namespace PelroVik.Contracts;

/// <summary>
/// Data is a nullable string, so an empty or absent payload reaches the receiver as null.
/// </summary>
public sealed record RollingStockImportPreviewRequest(string? Data);

public sealed record RollingStockImportPreviewDto
{
    public int Locomotives { get; init; }

    public int RollingStock { get; init; }

    public int Accessories { get; init; }

    public IReadOnlyList<string> Sections { get; init; } = [];
}

/// <summary>
/// Separate flags decide whether locomotives and rolling stock are created. Accessories, which the
/// preview counts, get no flag.
/// </summary>
public sealed record RollingStockImportApplyRequest(
    string? Data,
    bool CreateLocomotives,
    bool CreateRollingStock);

public sealed record RollingStockImportResultDto
{
    public int Inserted { get; init; }

    public int Updated { get; init; }

    public int Skipped { get; init; }

    public int Missing { get; init; }

    public int Images { get; init; }

    /// <summary>
    /// Error texts are collected as a list alongside the counts, so a run can report partial
    /// success.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = [];
}

public sealed record RollingStockTransferFieldDto
{
    public string Key { get; init; } = "";

    public string Label { get; init; } = "";

    public string Kind { get; init; } = "";
}

/// <summary>
/// Every descriptive field is a nullable string. Version is a plain int, so it reads 0 when a
/// request omits it.
/// </summary>
public sealed record RollingStockTransferDefinitionRequest
{
    public string? AppName { get; set; }

    public int Version { get; set; }

    public string? Schema { get; set; }

    public string? Structure { get; set; }

    public string? Supported { get; set; }

    public string? FileAttributes { get; set; }

    public string? EntryAttributes { get; set; }

    public string? GalleryEntries { get; set; }

    public string? DocumentRoot { get; set; }

    public string? VehicleEntry { get; set; }

    public string? LocomotiveEntries { get; set; }

    public string? WagonEntries { get; set; }

    public string? AccessoryEntries { get; set; }

    public string? GalleryEntry { get; set; }

    public string? Fields { get; set; }
}

/// <summary>
/// The stored form of the definition adds an Id and timestamps, and replaces each nullable string
/// with a non-null empty default.
/// </summary>
public sealed record RollingStockTransferDefinitionDto
{
    public Guid Id { get; init; }

    public string AppName { get; init; } = "";

    public int Version { get; init; }

    public string Schema { get; init; } = "";

    public string Structure { get; init; } = "";

    public string Supported { get; init; } = "";

    public string FileAttributes { get; init; } = "";

    public string EntryAttributes { get; init; } = "";

    public string GalleryEntries { get; init; } = "";

    public string DocumentRoot { get; init; } = "";

    public string VehicleEntry { get; init; } = "";

    public string LocomotiveEntries { get; init; } = "";

    public string WagonEntries { get; init; } = "";

    public string AccessoryEntries { get; init; } = "";

    public string GalleryEntry { get; init; } = "";

    public string Fields { get; init; } = "";

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed record RollingStockFileInspectionDto
{
    public string Format { get; init; } = "";

    /// <summary>
    /// Format and SupportedFormat are separate strings, so the detected format can be reported even
    /// when it differs from the supported one.
    /// </summary>
    public string SupportedFormat { get; init; } = "";

    public string Kind { get; init; } = "";

    public int DetectedRecords { get; init; }

    /// <summary>
    /// DetectedRecords and StructuredRecords are independent counts; the record does not derive one
    /// from the other.
    /// </summary>
    public int StructuredRecords { get; init; }

    public int ControlLocomotives { get; init; }

    public int ControlFunctions { get; init; }

    public int RollingStock { get; init; }

    public int Accessories { get; init; }

    public int Collections { get; init; }

    public IReadOnlyList<string> Sections { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];
}

public sealed record RollingStockFilePreviewRequest(string? Data, string? FileName);

public sealed record RollingStockFilePreviewDto
{
    /// <summary>
    /// Defaults to an empty inspection, so the preview always carries an object.
    /// </summary>
    public RollingStockFileInspectionDto Inspection { get; init; } = new();

    /// <summary>
    /// Each Standard-prefixed count has an unprefixed counterpart for the same category. The record
    /// only holds both values and does not relate them.
    /// </summary>
    public int StandardLocomotives { get; init; }

    public int StandardFunctions { get; init; }

    public int StandardRollingStock { get; init; }

    public int StandardAccessories { get; init; }

    public int StandardCollections { get; init; }

    public int Locomotives { get; init; }

    public int Functions { get; init; }

    public int RollingStock { get; init; }

    public int Accessories { get; init; }

    public int Collections { get; init; }

    public int Images { get; init; }

    public IReadOnlyList<string> Sections { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>
/// Matches RollingStockImportApplyRequest but adds FileName, so the receiver gets the file's name
/// together with its content.
/// </summary>
public sealed record RollingStockFileApplyRequest(
    string? Data,
    string? FileName,
    bool CreateLocomotives,
    bool CreateRollingStock);
