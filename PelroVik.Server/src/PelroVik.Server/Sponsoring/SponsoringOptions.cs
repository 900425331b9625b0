namespace PelroVik.Server.Sponsoring;

public sealed class SponsoringOptions
{
    /// <summary>Public page where sponsoring can be bought (HTTP or HTTPS).</summary>
    public string? SponsoringUrl { get; set; }

    /// <summary>Advisory minimum annual sponsorship per tier, in CHF.</summary>
    public Dictionary<string, decimal> MinimumAnnualSponsorshipChf { get; set; } = new(StringComparer.Ordinal);

    public ProjectSponsorOptions ProjectSponsor { get; set; } = new();
}

/// <summary>Explicit sponsor credit configured for this installation.</summary>
public sealed class ProjectSponsorOptions
{
    /// <summary>
    /// The credit is shown only when Enabled is set and Name is not blank. Name is trimmed.
    /// </summary>
    public bool Enabled { get; set; }
    public string? Name { get; set; }
    public string? LogoUrl { get; set; }
    public string? WebsiteUrl { get; set; }
    public string? Description { get; set; }
}
