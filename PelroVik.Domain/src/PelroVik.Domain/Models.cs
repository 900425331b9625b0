/*
 * Holds records for a layout setup and the digital control systems attached to it, with validation
 * that throws ContentValidationException on bad input. DigitalSystem.Validate returns a normalized
 * copy, trimming and lowercasing the type and policy and then setting or clearing the policy by
 * type. SetupDigitalSystem.Validate checks the setup link and role flags and returns the same
 * instance.
 */
namespace PelroVik.Domain;

public sealed record Setup(Guid Id, ContentMetadata Metadata, Guid RollingStockLibraryId, Guid? TrackPlanId, DateTimeOffset CreatedAtUtc, DateTimeOffset UpdatedAtUtc);

public sealed record DigitalSystem(Guid Id, ContentMetadata Metadata, string Type, Guid AdapterId, bool Enabled, DateTimeOffset CreatedAtUtc, DateTimeOffset UpdatedAtUtc, int TurnoutCommandIntervalMs = 100, string? ConnectionHost = null, int? ConnectionPort = null, string? ControlPolicy = null)
{
    public DigitalSystem Validate()
    {
        // A null Type becomes "", so it fails the length check below instead of throwing a null
        // reference error.
        var normalizedType = Type?.Trim().ToLowerInvariant() ?? "";
        if (normalizedType.Length is < 1 or > 80 || normalizedType.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-'))
            throw new ContentValidationException("Digital-system type must contain 1–80 lowercase letters, digits or hyphens.");
        if (AdapterId == Guid.Empty)
            throw new ContentValidationException("Select a persistent adapter UUID.");
        if (TurnoutCommandIntervalMs is < 0 or > 5000)
            throw new ContentValidationException("Turnout command interval must be between 0 and 5000 ms.");
        var host = string.IsNullOrWhiteSpace(ConnectionHost) ? null : ConnectionHost.Trim();
        var policy = string.IsNullOrWhiteSpace(ControlPolicy) ? null : ControlPolicy.Trim().ToLowerInvariant();
        // A null port or host passes these range tests, since comparisons on null are false; the
        // pairing check comes next.
        if (host?.Length > 253 || ConnectionPort is < 1 or > 65535 ||
            policy is not (null or "cooperative-transient" or "persistent" or "force-transient" or "force-persistent"))
            throw new ContentValidationException("Invalid digital-system connection settings.");
        if ((host is null) != (ConnectionPort is null))
            throw new ContentValidationException("Provide both connection host and port, or neither.");
        // An ecos-tcp system with a blank policy defaults to cooperative-transient, while other
        // types keep what was given.
        if (normalizedType is "ecos-tcp" && policy is null) policy = "cooperative-transient";
        // These types carry no policy, so any supplied value is dropped.
        if (normalizedType is "z21-lan" or "marklin-can") policy = null;
        return this with { Metadata = ContentMetadata.Validate(Metadata.Name, Metadata.Slug, Metadata.Description), Type = normalizedType, ConnectionHost = host, ControlPolicy = policy };
    }
}

public sealed record SetupDigitalSystem(Guid SetupId, DigitalSystem DigitalSystem, DigitalSystemRole Roles, int SystemIndex = 1)
{
    public SetupDigitalSystem Validate()
    {
        // The mask rejects any bit outside the four known roles, and SystemIndex counts from 1.
        if (SetupId == Guid.Empty || Roles == DigitalSystemRole.None || (Roles & ~(DigitalSystemRole.LocomotiveControl | DigitalSystemRole.AccessoryControl | DigitalSystemRole.Feedback | DigitalSystemRole.TrackPower)) != 0 || SystemIndex < 1)
            throw new ContentValidationException("A setup digital system requires at least one valid role.");
        return this;
    }
}
