namespace PelroVik.Contracts;

/// <summary>
/// Read-only sponsoring and badge status for this installation.
/// Optional response fields are nullable so clients can tolerate older servers.
/// </summary>
/// <param name="IsSponsored">True when the sponsoring is active (not yet expired).</param>
/// <param name="Tier">Active tier value; <see langword="null"/> when no sponsoring has been linked.</param>
/// <param name="SponsorName">Optional recognition name published at link time.</param>
/// <param name="SponsorSince">When the sponsor was first linked; <see langword="null"/> when unlinked.</param>
/// <param name="ValidUntil">Next sponsorship decision date; null when unlinked, unknown, or award-permanent.</param>
/// <param name="Badge">Stable badge slug (for example, <c>bronze</c>); null when unlinked or expired.</param>
/// <param name="IsExpired">True when <see cref="ValidUntil"/> is in the past.</param>
/// <param name="MinimumAnnualSponsorshipChf">
/// Advisory minimum annual sponsorship rate for the linked tier (CHF).
/// </param>
/// <param name="SponsoringUrl">Public selling page URL (HTTP or HTTPS, no control characters); null when not configured.</param>
/// <param name="ProjectSponsor">Optional explicit sponsor credit for this installation.</param>
public sealed record SponsoringDto(
    bool IsSponsored,
    string? Tier,
    string? SponsorName,
    DateTimeOffset? SponsorSince,
    DateTimeOffset? ValidUntil,
    string? Badge,
    bool IsExpired,
    decimal MinimumAnnualSponsorshipChf,
    string? SponsoringUrl,
    ProjectSponsorDto? ProjectSponsor);
