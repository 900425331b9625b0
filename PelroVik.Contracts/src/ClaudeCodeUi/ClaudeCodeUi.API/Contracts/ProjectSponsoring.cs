/*
 * Records that carry sponsoring data as immutable init-only objects. SponsoringDto reports the
 * overall sponsoring state and nests a ProjectSponsorDto. SponsoringLicenseRequest sends a pin and
 * a message, and SponsoringLicenseResult answers with a status, a message and, optionally, the
 * resulting SponsoringDto. SponsoringAdminStatus reports an enabled flag with a hash string.
 */
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record ProjectSponsorDto
{
    public string Tier { get; init; } = "";

    public bool IsWise { get; init; }

    public string SponsorName { get; init; } = "";

    public DateTimeOffset? SponsorSince { get; init; }

    public DateTimeOffset? ValidUntil { get; init; }

    public string[] Features { get; init; } = [];

    public bool IsExpired { get; init; }
}

public sealed record SponsoringDto
{
    public bool IsSponsored { get; init; }

    /// <summary>
    /// Typed as nullable but initialised to empty, so it is only null when a sender sets it so
    /// explicitly.
    /// </summary>
    public string? Tier { get; init; } = "";

    public string? SponsorName { get; init; } = "";

    public DateTimeOffset? SponsorSince { get; init; }

    public DateTimeOffset? ValidUntil { get; init; }

    public string Badge { get; init; } = "";

    public bool IsExpired { get; init; }

    public decimal MinimumAnnualSponsorshipChf { get; init; }

    public string SponsoringUrl { get; init; } = "";

    /// <summary>
    /// Defaults to a fresh empty instance, so readers get an object even when no project sponsor
    /// data was supplied.
    /// </summary>
    public ProjectSponsorDto ProjectSponsor { get; init; } = new();
}

public sealed record SponsoringLicenseRequest
{
    public string Pin { get; init; } = "";

    public string Message { get; init; } = "";
}

public sealed record SponsoringLicenseResult
{
    public bool Success { get; init; }

    public string Status { get; init; } = "";

    public string Message { get; init; } = "";

    /// <summary>
    /// Nullable, unlike the other members, so a result can report a status without any sponsoring
    /// data.
    /// </summary>
    public SponsoringDto? Sponsoring { get; init; }
}

public sealed record SponsoringAdminStatus
{
    public bool Enabled { get; init; }

    public string PublicTestPinHash { get; init; } = "";
}
