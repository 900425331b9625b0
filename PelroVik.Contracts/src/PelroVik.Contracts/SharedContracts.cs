/*
 * Holds records for the mobile registration defaults and for backup preview and restore, including
 * the result a client receives.
 */
using System.Text.Json;

namespace PelroVik.Contracts;

public sealed record MobileRegistrationDefaults(string Title, string UserName);

public sealed record BackupPreviewDto(string? Name, DateTimeOffset? CreatedAt, bool Protected, string? Created, string? Database, string? Content, string? ContentStatus, string? ContentType, string? SchemaName, string? SoftwareVersion, int? SchemaVersion, bool Compatible, bool Encrypted);

public sealed record BackupRestoreRequest(string Password);

public sealed record BackupRestoreResult(bool Success, string Message);

/// <summary>
/// FileName and Status are optional parameters that default to null, so a caller can pass only
/// Success.
/// </summary>
public sealed record BackupClientResult(bool Success, string? FileName = null, string? Status = null);
