/*
 * Immutable record types that carry media metadata, media size limits, a connection test result
 * and rolling stock import data; being records, they compare by value.
 */
using System;

namespace PelroVik.Contracts;

/// <summary>
/// The four trailing External parameters default to null, so callers that have no external source
/// data can leave them out.
/// </summary>
public sealed record MediaDto(
	Guid Id,
	string OriginalFileName,
	string ContentType,
	long FileSize,
	int Width,
	int Height,
	string Url,
	string ThumbnailUrl,
	bool IsPrimary,
	int SortOrder,
	DateTimeOffset CreatedAtUtc,
	string? ExternalDatabaseId = null,
	string? ExternalImageSha256 = null,
	DateTimeOffset? ExternalUpdatedAtUtc = null,
	string? ExternalImageKey = null);

public sealed record MediaLimitsDto(
	long LocomotiveImageMaxBytes,
	long FunctionIconMaxBytes,
	int MaxDimension,
	long MaxPixels);

public sealed record DigitalSystemConnectionTestDto(
	bool Connected,
	string ProtocolVersion,
	string ApplicationVersion,
	string HardwareVersion,
	string Status);

public sealed record RollingStockImportPreviewRequest(Guid RollingStockLibraryId);

public sealed record RollingStockImportFunctionDto(
	int FunctionNumber,
	string SourceDescription,
	string Name,
	string IconKey,
	string Mode);
