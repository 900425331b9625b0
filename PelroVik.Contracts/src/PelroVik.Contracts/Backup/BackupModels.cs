namespace PelroVik.Contracts;

/// <summary>Describes a ZIP file on the server backup disk.</summary>
public sealed record BackupPreviewDto(
    string FileName,
    bool SafetyBackup,
    long SizeBytes,
    DateTimeOffsetDto CreatedAtUtc,
    string Status,
    string Summary,
    string TrackName,
    int LocomotiveCount,
    int AccessoryCount,
    int SetupCount,
    int CollectionCount,
    int SensorCount,
    int DigitalSystemCount);

/// <summary>Parameters required to restore or replace database content and master clients from a ZIP file.</summary>
public sealed record BackupRestoreRequest(string FileName, bool Apply = false, bool SafetyBackup = true);

/// <summary>Outcome of restoring database-backed content and master configuration from a ZIP file.</summary>
public sealed record BackupRestoreResult(
    bool Applied,
    bool MediaRestored,
    bool MasterConfigurationRestored,
    string? SafetyBackupFileName,
    string Summary);

/// <summary>Outcome of a client-side full backup or restore.</summary>
public sealed record BackupClientResult(bool Succeeded, string Message);
