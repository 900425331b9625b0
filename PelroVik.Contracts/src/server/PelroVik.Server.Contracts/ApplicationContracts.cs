/*
 * Shared server contracts: sponsoring request and result records, tier-based badge file names,
 * sponsor renewal and URL checks, version strings read from assembly attributes, and status and
 * adapter capability records. Badge helpers map a tier to a file name, and WebPath prefixes that
 * name with the badge asset folder.
 */
using System;
using System.Linq;

namespace PelroVik.Contracts;

public sealed record SponsoringLicenseRequest(string License);

public sealed record SponsoringLicenseResult(
    string State,
    bool Saved,
    SponsoringDto Sponsoring);

public sealed record SponsoringAdminStatus(string State);

public static class SponsorshipBadges
{
    public static System.Collections.Generic.IReadOnlyList<string> Tiers { get; } =
        System.Array.AsReadOnly(["bronze", "silver", "gold", "platinum", "railmaster"]);

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Gold" is not a tier, and null returns false.
    /// </summary>
    public static bool IsTier(string? tier) =>
        tier is not null &&
        Tiers.Contains(tier, StringComparer.Ordinal);

    /// <summary>
    /// Any unknown or null tier falls back to the starving pig image, while "gold" gives
    /// "gold_logo_64.png".
    /// </summary>
    public static string Compact(string? tier) =>
        IsTier(tier) ? $"{tier}_logo_64.png" : "starving_pig_head_64.png";

    public static string Large(string? tier) =>
        IsTier(tier) ? $"{tier}_badge_512.png" : "starving_pig_full_512.png";

    public static string WebPath(string fileName) =>
        $"assets/sponsoring/badges/{fileName}";
}

public static class SponsoringLinks
{
    /// <summary>
    /// Renewal opens when the sponsorship is expired, or when it is sponsored with a ValidUntil and
    /// now is at most four months before that time in UTC. A sponsored entry without ValidUntil can
    /// renew only once expired.
    /// </summary>
    public static bool CanRenew(SponsoringDto sponsor, DateTimeOffset now) =>
        sponsor.IsExpired ||
        (sponsor.IsSponsored &&
        sponsor.ValidUntil is { } validUntil &&
        now >= validUntil.ToUniversalTime().AddMonths(-4));

    public static string? SafeWebUrl(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return null;
        }
        // Only absolute http or https URLs without user info pass, and these return their
        // normalized AbsoluteUri. Relative, unparsable or null input returns null.
        if (uri.Scheme is not ("https" or "http") || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return null;
        }
        return uri.AbsoluteUri;
    }
}

public static class AdapterApiProtocol { public const uint Version = 1; }

public static class FoundationVersions
{
    private static readonly System.Reflection.Assembly Assembly = typeof(FoundationVersions).Assembly;

    /// <summary>
    /// Build metadata after the first '+' is dropped, so "1.2.3+abc" becomes "1.2.3", and a missing
    /// attribute yields "0.0.0".
    /// </summary>
    public static string Application { get; } =
        (Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), inherit: false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .SingleOrDefault()?.InformationalVersion ?? "0.0.0")
            .Split('+', 2, StringSplitOptions.None)[0];

    /// <summary>
    /// Falls back to "local" when no metadata entry with this key exists.
    /// </summary>
    public static string Revision { get; } = Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), inherit: false)
        .OfType<System.Reflection.AssemblyMetadataAttribute>()
        .SingleOrDefault(value => value.Key == "ObraLinBuildRevision")?.Value ?? "local";
}

public sealed record ServerStatus(string Status, string Version);

public sealed record DatabaseStatus(string Status);

public sealed record AdapterCapabilities(
    bool LocomotiveControl,
    bool AccessoryControl,
    bool Feedback,
    bool TrackPower,
    uint ControlProtocolVersion = 0,
    uint AccessoryProtocolVersion = 0,
    uint SystemProtocolVersion = 0,
    bool RollingStockImport = false,
    uint DiagnosticsProtocolVersion = 0,
    bool EmergencyStop = false,
    bool Programming = false,
    bool RailCom = false,
    bool LocoNetGateway = false,
    bool CanFeedback = false);
