using Microsoft.Extensions.Options;
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Licensing;

namespace PelroVik.Server.Sponsoring;

/// <summary>Holds the verified sponsoring licence; a licence that does not verify is refused and never stored.</summary>
public sealed class SponsoringService(
    ISponsoringLicenseRepository repository,
    IOptionsMonitor<SponsoringOptions> options,
    TimeProvider clock,
    ILogger<SponsoringService> logger) : BackgroundService
{
    /// <summary>
    /// Restored: a restore or an entry has run. Stored: licence text exists in the repository, even
    /// when it failed verification. The record is swapped whole, so readers never see a mix of two
    /// states.
    /// </summary>
    private sealed record State(bool Restored, bool Stored, SponsoringLicense? License);

    private State state = new(false, false, null);

    public async Task RestoreAsync(CancellationToken ct)
    {
        var text = await repository.ReadAsync(ct);
        // Stored text is verified again on every restore, not trusted because it was stored.
        var license = text is null ? null : SponsoringLicenseVerifier.Verify(text);
        if (text is not null && license is null)
        {
            logger.LogWarning("The stored sponsoring licence could not be verified; sponsoring stays inactive");
        }

        Volatile.Write(ref state, new State(true, text is not null, license));
    }

    public SponsoringDto Current()
    {
        var license = Volatile.Read(ref state).License;
        var now = clock.GetUtcNow();
        var settings = options.CurrentValue;
        // A licence is expired when ValidUntil is at or before now. A licence without ValidUntil
        // never expires.
        var expired = license?.ValidUntil is { } until && until <= now;
        var sponsored = license is not null && !expired;
        var sponsor = settings.ProjectSponsor;
        // A badge tier is reported only for a sponsored licence with a recognised tier. The
        // minimum is 0 when there is no licence or the tier is not configured.
        return new SponsoringDto(
            sponsored,
            license?.Tier,
            license?.SponsorName,
            license?.SponsorSince,
            license?.ValidUntil,
            sponsored && SponsorshipBadges.IsTier(license!.Tier) ? license.Tier : null,
            expired,
            license is not null && settings.MinimumAnnualSponsorshipChf.TryGetValue(license.Tier, out var minimum) ? minimum : 0m,
            SponsoringLinks.SafeWebUrl(settings.SponsoringUrl),
            sponsor.Enabled && !string.IsNullOrWhiteSpace(sponsor.Name)
                ? new ProjectSponsorDto(true, sponsor.Name.Trim(), SponsoringLinks.SafeWebUrl(sponsor.LogoUrl), SponsoringLinks.SafeWebUrl(sponsor.WebsiteUrl), sponsor.Description)
                : null);
    }

    public SponsoringAdminStatus AdminStatus() => new(StateOf(Volatile.Read(ref state)));

    public async Task<SponsoringLicenseResult> EnterAsync(SponsoringLicenseRequest request, CancellationToken ct)
    {
        var license = SponsoringLicenseVerifier.Verify(request.License);
        if (license is null)
        {
            logger.LogWarning("A sponsoring licence was refused: it could not be verified");
            return new SponsoringLicenseResult("invalid", false, Current());
        }

        // An expired licence is refused and not written, so any stored licence stays as it was.
        if (license.ValidUntil is { } until && until <= clock.GetUtcNow())
        {
            return new SponsoringLicenseResult("expired", false, Current());
        }

        // The trimmed text is stored. That stored form is what RestoreAsync verifies later.
        await repository.WriteAsync(request.License.Trim(), ct);
        Volatile.Write(ref state, new State(true, true, license));
        return new SponsoringLicenseResult("active", true, Current());
    }

    public async Task RemoveAsync(CancellationToken ct)
    {
        await repository.DeleteAsync(ct);
        Volatile.Write(ref state, new State(true, false, null));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Picks up licence changes made outside this process (e.g. a restored backup) once the database is ready.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(10), clock);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // Reloads start only after a first restore has run elsewhere, so the repository is
                // not read before it is ready.
                if (!Volatile.Read(ref state).Restored)
                {
                    continue;
                }

                try
                {
                    await RestoreAsync(stoppingToken);
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    // A failed reload keeps the current state and is tried again on the next
                    // 10-minute tick.
                    logger.LogWarning("Sponsoring licence reload will retry: {ExceptionType}", exception.GetType().Name);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Stored text with no verified licence counts as "invalid", not "none".
    /// </summary>
    private string StateOf(State current) => current switch
    {
        { License: null, Stored: true } => "invalid",
        { License: null } => "none",
        { License.ValidUntil: { } until } when until <= clock.GetUtcNow() => "expired",
        _ => "active",
    };
}
