/*
 * Backup contract records exchanged as JSON: counts from a backup and a staged restore, a restore
 * request with a close confirmation, its outcome, and a web-client result whose nullable fields
 * let null stand apart from false.
 */
namespace PelroVik.Contracts;

/// <summary>Öffentliche Backup-Kennzahlen ohne Dateinamen, Pfade oder Anmeldedaten.</summary>
public sealed record BackupPreviewDto(
    bool Available, int StagedRestoreAvailable, int FormatVersion,
    int Locomotives, int TrackPanels, int SetupEntities, int MediaEntities, int UserAccounts,
    bool StagedRestoreAnalyzed, bool StagedRestoreSignatureVerified,
    int StagedRestoreManifestSchemaVersion, int? StagedRestoreCreatedUtcYear,
    int StagedRestoreEntryCount, BackupStagedRestoreKindCountsDto? StagedRestoreEntryCounts,
    IReadOnlyList<BackupRestoreIssueDto>? StagedRestoreIssues,
    BackupRetentionPreviewDto? RetentionPreview);
/// <summary>
/// ConfirmedClose is a plain bool. A JSON body that omits it binds false.
/// </summary>
public sealed record BackupRestoreRequest(bool ConfirmedClose);
public sealed record BackupRestoreResult(bool Restored);
/// <summary>Explizite Web-Client-Sicht; volatiler Snapshot ist nicht als offline-sicher markiert.</summary>
public sealed record BackupClientResult(
    bool Attempted, bool Restored, bool? RuntimeOnline, bool? ServerAvailable,
    string? FailureMessage, bool? FormatMismatch, string? BackupFailedAt, string? FailureReason);
