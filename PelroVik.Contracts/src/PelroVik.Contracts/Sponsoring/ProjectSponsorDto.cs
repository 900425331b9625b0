namespace PelroVik.Contracts;

/// <summary>Explicit sponsor credit for this installation.</summary>
/// <param name="Enabled">When false, the sponsor is not shown.</param>
/// <param name="Name">Sponsor or institution name shown on the kiosk.</param>
/// <param name="LogoUrl">Optional logo image URL (HTTP or HTTPS).</param>
/// <param name="WebsiteUrl">Optional sponsor homepage.</param>
/// <param name="Description">Optional short credit line (for example, "Powered by …").</param>
public sealed record ProjectSponsorDto(
    bool Enabled,
    string Name,
    string? LogoUrl,
    string? WebsiteUrl,
    string? Description);
