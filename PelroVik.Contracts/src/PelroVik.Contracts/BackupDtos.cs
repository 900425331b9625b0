/*
 * Records for previewing and restoring a backup; BackupClientResult bundles an optional preview, a
 * restored flag and an error text, all defaulting so callers set only what applies.
 */
namespace PelroVik.Contracts;

public sealed record BackupPreviewDto(
    Guid Id,
    DateTimeOffset CreatedAtUtc,
    string ApplicationVersion,
    long Rows,
    int MediaFiles,
    long MediaBytes,
    DateTimeOffset ExpiresAtUtc);

public sealed record BackupRestoreRequest(Guid Id);

public sealed record BackupRestoreResult(bool Restored);

public sealed record BackupClientResult(
    BackupPreviewDto? Preview = null,
    bool Restored = false,
    string? Error = null);
