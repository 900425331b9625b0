/*
 * Declares the mobile-registration identifiers and the records for backup preview and restore,
 * users, logins and sponsoring licence status.
 */
namespace PelroVik.Contracts;

public static class MobileRegistrationDefaults
{
    public const string ServiceIdentifier = "albeLia.pelroVik";

    /// <summary>
    /// ServiceName is an expression-bodied property, not a const, and it forwards to
    /// ObraLinBranding.ServiceType.
    /// </summary>
    public static string ServiceName => ObraLinBranding.ServiceType;
}

/// <summary>
/// Users defaults to 0, so a preview built without a user count reports zero users.
/// </summary>
public sealed record BackupPreviewDto(
    string Kind,
    int Version,
    DateTime CreatedAt,
    string Description,
    int Locomotives,
    int Catalog,
    int Settings,
    int Users = 0);

public sealed record BackupRestoreRequest(string Kind, int Version);

public sealed record BackupRestoreResult(
    string Status,
    string Detail,
    string? SafetyBackupPath);

public sealed record BackupClientResult(
    Guid ClientId,
    string DisplayName,
    bool Success,
    string Detail);

/// <summary>
/// GoogleSubject is optional and defaults to null, here and in UserRequest.
/// </summary>
public sealed record UserDto(
    Guid Id,
    string Name,
    bool CanDrive,
    bool IsProtected,
    string? GoogleSubject = null);

public sealed record UserRequest(
    string Name,
    string PinMask,
    bool CanDrive,
    string? GoogleSubject = null);

/// <summary>
/// PinMask is nullable here, while UserRequest requires one.
/// </summary>
public sealed record UserLoginRequest(Guid ClientId, Guid UserId, string? PinMask);

public sealed record UserSessionDto(Guid ClientId, UserDto User);

public sealed record SponsoringDto(bool Unlocked, string? UnlockedBy, DateTime? UnlockedAtUtc);

public sealed record SponsoringLicenseRequest(string? PublicKey, int? FreeLocomotiveLimit);

public sealed record SponsoringLicenseResult(
    int Installed,
    int FreeLocomotiveLimit);

public sealed record SponsoringAdminStatus(
    bool Unlocked,
    string? UnlockedBy,
    DateTime? UnlockedAtUtc,
    string? LicensePublicKey,
    int FreeLocomotiveLimit,
    int ExtensionsInstalled);
