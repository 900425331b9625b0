/*
 * User account, login, session and sponsoring license contracts exchanged as JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed class UserDto
{
    public Guid Id { get; init; }

    public string Username { get; init; } = string.Empty;

    public bool Enabled { get; init; }

    public DateTimeOffset CreatedAt { get; init; }
}

/// <summary>
/// Enabled defaults to true, so a body that omits it yields an enabled user. Password is nullable
/// and stays null when omitted.
/// </summary>
public sealed class UserRequest
{
    public string Username { get; set; } = string.Empty;

    public string? Password { get; set; }

    public bool Enabled { get; set; } = true;
}

public sealed class UserLoginRequest
{
    public string Username { get; set; } = string.Empty;

    public string? Password { get; set; }
}

public sealed class UserSessionDto
{
    /// <summary>
    /// Defaults to an empty UserDto, so User is not null unless set to null.
    /// </summary>
    public UserDto User { get; init; } = new();

    public bool Sponsoring { get; init; }
}

public sealed class SponsoringDto
{
    public Guid Id { get; init; }

    public Guid UserId { get; init; }

    public string UserName { get; init; } = string.Empty;

    public string LicenseKey { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// StartAt and EndAt are both nullable, so a sponsoring record may lack either bound.
    /// </summary>
    public DateTimeOffset? StartAt { get; init; }

    public DateTimeOffset? EndAt { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed class SponsoringLicenseRequest
{
    public string? LicenseKey { get; set; }
}

/// <summary>
/// LicenseKey defaults to empty, not null; the two dates stay null when unset.
/// </summary>
public sealed class SponsoringLicenseResult
{
    public bool Accepted { get; init; }

    public string LicenseKey { get; init; } = string.Empty;

    public DateTimeOffset? StartAt { get; init; }

    public DateTimeOffset? EndAt { get; init; }
}

public sealed class SponsoringAdminStatus
{
    public bool Required { get; init; }

    public bool AdminExists { get; init; }
}
