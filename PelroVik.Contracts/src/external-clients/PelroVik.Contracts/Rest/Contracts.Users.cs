/*
 * Declares user, login and session records and the sponsoring license request, result and status
 * records for the REST interface.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace PelroVik.Contracts;

public sealed record UserDto(Guid Id, string Name);
public sealed record LoginUserDto(Guid Id, string Name, bool HasPassword);
/// <summary>
/// MinLength ignores null, so Password may be omitted, but a supplied password needs 4 to 256
/// characters: "abc" fails.
/// </summary>
public sealed record UserRequest(
    [property: Required, MinLength(1), MaxLength(80)]
    string Name,
    [property: MinLength(4), MaxLength(256)]
    string? Password = null);

/// <summary>
/// Password has no validation attributes here, unlike in UserRequest, so any password string passes
/// validation.
/// </summary>
public sealed record UserLoginRequest(
    [property: Required, MinLength(1), MaxLength(80)]
    string Name,
    string Password);
public sealed record UserSessionDto(Guid UserId, string Name, string Role);

public sealed record SponsoringDto(
    string State,
    string PublicKey,
    DateTime? AcceptedOn);

public sealed record SponsoringLicenseRequest(
    string LicenseText);

public sealed record SponsoringLicenseResult(
    bool Accepted,
    string Message,
    DateTime? AcceptedOn = null);

public sealed record SponsoringAdminStatus(
    bool Sponsored,
    DateTime? AcceptedOn);
