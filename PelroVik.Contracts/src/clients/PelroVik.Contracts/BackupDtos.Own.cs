/*
 * Records for a backup retention preview, backup counts by kind, staged restore counts and restore
 * issues.
 */
namespace PelroVik.Contracts;

/// <summary>
/// Each limit is nullable on its own; nothing in the record ties the limits to RetentionEnabled.
/// </summary>
public sealed record BackupRetentionPreviewDto(
    bool RetentionEnabled, int? AgeLimitHours, int? MaximumBackupCount, int? MaximumTotalSizeMiB,
    bool IncludeScheduled, bool IncludeManual, int TotalBackupCount, int TotalStoredBytes,
    BackupRetentionReferenceDto Keep, BackupRetentionKindCountsDto PruneByKind);

public sealed record BackupRetentionReferenceDto(int Current, int Pending);

public sealed record BackupRetentionKindCountsDto(int Scheduled, int Manual);

/// <summary>Bereits validierter Server-Bestand; es enthaelt keine Inhalte, Groessen oder Recovery-Schluessel.</summary>
public sealed record BackupStagedRestoreKindCountsDto(int LocomotiveImages, int Decoders, int Layouts, int LayoutMedia, int Setups, int Users);

public sealed record BackupRestoreIssueDto(string Code, string Path, string Semantics);
