/*
 * Request and response shapes for diagnostics, mobile registration defaults, backup preview and
 * restore, users and sessions, sponsoring licenses, setups, libraries and system status. All of
 * them are plain property bags, except SponsoringLicenseResult, which computes one value.
 * Initializers decide what a deserialized object holds when its JSON omits a property.
 * Non-nullable strings default to empty and non-nullable arrays to empty arrays, while nullable
 * members stay null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed class FeedbackDiagnosticsSnapshot
{
    /// <summary>
    /// Defaults to true, so a snapshot built or deserialized without this property reports running.
    /// </summary>
    public bool Running { get; set; } = true;
    public long TracksReserved { get; set; }
    public long TracksReleased { get; set; }
    public long WorkerExceptions { get; set; }
    public string? LastWorkerException { get; set; }
}

public sealed class MobileRegistrationDefaults
{
    public string[] MdnsServiceTypes { get; set; } = [];
    public string DefaultInstanceName { get; set; } = string.Empty;
    public int? DefaultHttpsPort { get; set; }
    /// <summary>
    /// Defaults to true, so a payload that omits it asks for a client certificate.
    /// </summary>
    public bool DefaultRequireClientCertificate { get; set; } = true;
    public string[]? DefaultDnsNames { get; set; }
    public string[]? DefaultIpAddresses { get; set; }
}

public sealed class BackupPreviewDto
{
    public Guid BackupId { get; set; }
    public string Request { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; }
    public string ContentRevision { get; set; } = string.Empty;
    public int DatabaseSchemaVersion { get; set; }
    public int ApiContractVersion { get; set; }
    public Guid SourceInstallationId { get; set; }
    public string? OldActiveSetup { get; set; }
    public string? NewActiveSetup { get; set; }
    public string? ActiveSetupStatus { get; set; }
    public bool RestoreAllowed { get; set; }
    public string[] BlockingReasons { get; set; } = [];
    public string[] Warnings { get; set; } = [];
}

public sealed class BackupRestoreRequest
{
    public string ConfirmationToken { get; set; } = string.Empty;
}

public sealed class BackupRestoreResult
{
    public Guid SafetyBackupId { get; set; }
    public Guid RestoredBackupId { get; set; }
    public string RestartRequired { get; set; } = string.Empty;
    public string[] AdminSessionsInvalidated { get; set; } = [];
    public string[] RequestSubjectsInvalidated { get; set; } = [];
    public string[] ClientCertificateRegistrationsInvalidated { get; set; } = [];
}

public sealed class BackupClientResult
{
    public Guid SafetyBackupId { get; set; }
}

public sealed class UserDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

public sealed class UserRequest
{
    public string Name { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public sealed class UserLoginRequest
{
    public string Password { get; set; } = string.Empty;
}

public sealed class UserSessionDto
{
    public Guid Id { get; set; }
    public string Request { get; set; } = string.Empty;
    public Guid? UserId { get; set; }
    public string? Name { get; set; }
    public DateTimeOffset AccessTokenExpiresAtUtc { get; set; }
    public DateTimeOffset RefreshTokenExpiresAtUtc { get; set; }
}

public sealed class SponsoringDto
{
    public string InstallationId { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public string LicensePayload { get; set; } = string.Empty;
    public string? MusicianNumber { get; set; }
    public string? MusicianName { get; set; }
    public string? VerifiedAtUtc { get; set; }
}

public sealed class SponsoringLicenseRequest
{
    public string LicensePayload { get; set; } = string.Empty;
}

public sealed class SponsoringLicenseResult
{
    public SponsoringAdminStatus? Status { get; set; }
    public string Error { get; set; } = string.Empty;
    /// <summary>
    /// Computed from the other two properties: true only when Error is empty and Status is set.
    /// With a Status and Error "" it gives true. With a Status and Error "expired" it gives false,
    /// as it does with a null Status and an empty Error. System.Text.Json writes this getter-only
    /// property into output and skips it when reading.
    /// </summary>
    public bool IsSuccess => Error.Length == 0 && Status is not null;
}

public sealed class SponsoringAdminStatus
{
    public bool DemoplusUnlocked { get; set; }
    public bool TrialActive { get; set; }
    public string FirstStartUtc { get; set; } = string.Empty;
    public string LastSeenUtc { get; set; } = string.Empty;
    /// <summary>
    /// TrialEndsUtc is a DateTime, but FirstStartUtc and LastSeenUtc are strings. Only TrialEndsUtc
    /// is parsed as a date when JSON is read; the other two keep whatever text the payload holds.
    /// </summary>
    public DateTime TrialEndsUtc { get; set; }
    public int TrialDaysRemaining { get; set; }
    public string? SponsorGeneration { get; set; }
    public int MaxLocomotives { get; set; }
    public int MaxLibraryEntries { get; set; }
    public int MaxOpenCollections { get; set; }
    public int MaxThrottles { get; set; }
    public int MaxUsers { get; set; }
    public int MaxWifiDevices { get; set; }
    public int MaxGroupPresets { get; set; }
    public int MaxDmcDevices { get; set; }
}

public sealed class TrackPanelRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public sealed class SetupRequest
{
    public string Name { get; set; } = string.Empty;
}

public sealed class ActivateSetupRequest
{
    public string ConfirmationToken { get; set; } = string.Empty;
}

public sealed class LibraryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

public sealed class TrackPlanDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

public sealed class SetupDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// SourceTrackPlanId is an int, while TrackPlanDto.Id and the setup's own Id are Guids, so it
    /// cannot be assigned from TrackPlanDto.Id directly.
    /// </summary>
    public int? SourceTrackPlanId { get; set; }
    public string ReferenceVersion { get; set; } = string.Empty;
    public string Revision { get; set; } = string.Empty;
}

public sealed class ActiveSetupResponse
{
    /// <summary>
    /// Nullable with no initializer. An ActiveSetupResponse built without a setup carries null
    /// here, while StoppedReason stays an empty string.
    /// </summary>
    public SetupDto? Setup { get; set; }
    public bool Running { get; set; }
    public string StoppedReason { get; set; } = string.Empty;
}

public sealed class SystemStatus
{
    public string Status { get; set; } = string.Empty;
    public string Configuration { get; set; } = string.Empty;
    public bool CurrentSetupStarted { get; set; }
    public int ActivityRevision { get; set; }
    public DateTimeOffset ServerTimeUtc { get; set; }
}
