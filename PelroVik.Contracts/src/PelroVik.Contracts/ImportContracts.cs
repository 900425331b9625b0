/*
 * Holds the response records for rolling-stock import. They cover the preview of a single entry,
 * the applied result, the transfer definitions and the inspection of delimited files. A file
 * preview nests one single-entry preview per item.
 */
using System.Collections.Immutable;

namespace PelroVik.Contracts;

public sealed record RollingStockImportPreviewDto(bool Success, string Message, string LanguageCode, string TargetType, string SourceName, string? HeaderPreview, int ProductCount, string? FirstProductNumber, string? ExtractedName, string? ExtractedNumber, string? Series, string? ClassDesignation, int? MinimumSpeed, int? MaximumSpeed, int? Length, bool? Electric, bool? UsesSteamChuff, int? EngineType, int? EngineDriver, string? Locodata, string? Decoder, string? MobileDecoder, IReadOnlyList<string> ResolvedDecoders, IReadOnlyList<RollingStockImportFunctionFieldPreview> FieldPreviews);

public sealed record RollingStockImportResultDto(bool Success, string Message, Guid? ProductId, Guid? DecoderVariantId, Guid? LocomotiveId, IReadOnlyList<string> ResolvedDecoders, IReadOnlyList<int> UnknownEngineTypes, IReadOnlyList<int> UnknownGenericFunctionKeys, IReadOnlyList<RollingStockImportAppliedPosition> AppliedPositions, IReadOnlyList<int> ManuallyAssignedFunctionKeys);

public sealed record RollingStockTransferFieldDto(string Key, string Name, int FirstRequiredLanguage);

public sealed record RollingStockTransferDefinitionDto(Guid Id, string Name, string? FilePath, int LanguageCode, string DelimiterText, string DelimiterKey, bool ContainsHeader, int FirstRow, int LastRow, IReadOnlyList<RollingStockFileColumnDto> Columns)
{
    /// <summary>
    /// This property replaces the generated DelimiterKey and runs when the record is constructed,
    /// including during deserialization. For example, a null or empty key with DelimiterText "\t"
    /// (a backslash followed by t) becomes "tab". A key of "semicolon" stays unchanged, and an
    /// empty key with ";" stays empty. A with-expression copies the stored value and does not rerun
    /// this initializer.
    /// </summary>
    public string DelimiterKey { get; init; } = string.IsNullOrEmpty(DelimiterKey) && DelimiterText.EndsWith("\\t", StringComparison.Ordinal) ? "tab" : DelimiterKey;
}

public sealed record RollingStockFileColumnDto(int Index, string BestField, IReadOnlyList<string> Values, string FirstValue);

public sealed record RollingStockFileInspectionDto(IReadOnlyList<RollingStockFileColumnDto> Columns, int FirstRow, int LastRow);

public sealed record RollingStockFilePreviewDto(bool Success, string Message, string FilePath, int ProductCount, int FirstRow, int LastRow, IReadOnlyList<RollingStockImportPreviewDto> Items);
