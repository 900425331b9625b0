namespace PelroVik.Contracts;

/// <summary>Contains whether voluntary sponsoring is active together with the signed license text; the signature is verified with a public key on
/// the client.</summary>
/// <param name="Active">True when voluntary sponsoring is active on the client.</param>
/// <param name="License">The signed license text in the format `AEL1&lt;ticks&gt;&lt;signature hex&gt;`.</param>
/// <param name="ClientIsSponsor">True when the analytics ID is used by a registered sponsor client.</param>
public record SponsoringDto(bool Active, string License, bool ClientIsSponsor);

public record SponsoringLicenseRequest(string License);

/// <summary>
/// Equality compares the nested SponsoringDto by value, because it is itself a record.
/// </summary>
public record SponsoringLicenseResult(bool Success, SponsoringDto Sponsoring);
