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
public sealed record BackupRetentionPreviewDto(
    bool RetentionEnabled, int? AgeLimitHours, int? MaximumBackupCount, int? MaximumTotalSizeMiB,
    bool IncludeScheduled, bool IncludeManual, int TotalBackupCount, int TotalStoredBytes,
    BackupRetentionReferenceDto Keep, BackupRetentionKindCountsDto PruneByKind);
public sealed record BackupRetentionReferenceDto(int Current, int Pending);
public sealed record BackupRetentionKindCountsDto(int Scheduled, int Manual);
/// <summary>Bereits validierter Server-Bestand; es enthaelt keine Inhalte, Groessen oder Recovery-Schluessel.</summary>
public sealed record BackupStagedRestoreKindCountsDto(int LocomotiveImages, int Decoders, int Layouts, int LayoutMedia, int Setups, int Users);
public sealed record BackupRestoreIssueDto(string Code, string Path, string Semantics);
public sealed record BackupRestoreRequest(bool ConfirmedClose);
public sealed record BackupRestoreResult(bool Restored);
/// <summary>Explizite Web-Client-Sicht; volatiler Snapshot ist nicht als offline-sicher markiert.</summary>
public sealed record BackupClientResult(
    bool Attempted, bool Restored, bool? RuntimeOnline, bool? ServerAvailable,
    string? FailureMessage, bool? FormatMismatch, string? BackupFailedAt, string? FailureReason);
